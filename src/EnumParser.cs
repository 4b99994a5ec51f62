/*
 * Parses enum names case-insensitively and reports unknown text as ArgumentOutOfRangeException,
 * with the original error kept as the inner exception.
 */
namespace Enterprise.Installation.CustomActions
{
    using System;

    using Enterprise.Common;
    
    public static class EnumParser
    {
        public static T Parse<T>(string value)
            where T : struct
        {
            Guard.CheckNotEmpty(value, "value");

            try
            {
                // Enum.Parse also accepts numeric strings and comma-separated names, so "3" parses
                // even if no member has that value.
                return (T)Enum.Parse(typeof(T), value, true);
            }
            catch (ArgumentException exception)
            {
                throw new ArgumentOutOfRangeException(string.Format("Unknown enum value {0}.", value), exception);
            }
        }
    }
}
