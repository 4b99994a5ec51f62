/*
 * Models a Windows Installer property whose truth depends only on whether it has a value: empty
 * text is false and any other text is true.
 */
namespace Enterprise.Installation.CustomActions
{
    using System;
    using System.Globalization;

    using Enterprise.Common;

    /// <summary>
    /// Represents an installation property that is either true or not.
    /// </summary>
    public struct InstallerBool
    {
        /// <summary>
        /// A default InstallerBool holds false.
        /// </summary>
        private bool Value { get; set; }

        public static implicit operator string(InstallerBool value)
        {
            // true becomes "True", and false becomes the empty string.
            return value.Value ? true.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        public static implicit operator bool(InstallerBool value)
        {
            return value.Value;
        }

        public static implicit operator InstallerBool(string value)
        {
            Guard.CheckNotNull(value, "value");

            // Any non-empty text, including "False" or "0", converts to true; null is rejected by
            // the guard.
            return new InstallerBool { Value = !value.Equals(string.Empty) };
        }

        public static implicit operator InstallerBool(bool value)
        {
            return new InstallerBool { Value = value };
        }
    }
}
