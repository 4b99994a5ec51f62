/*
 * In DEBUG builds, launches a debugger for the installer process when a registry flag under a
 * fixed local machine key is set.
 */
namespace Enterprise.Installation.CustomActions
{
    using System;
    using System.Diagnostics;

    using Microsoft.Win32;

    /// <summary>
    /// Launches a debugger for the installer process when the registry flag requests it.
    /// </summary>
    internal static class DebugHelper
    {
        private const int DefaultDebugInstallerFlagValue = 0;

        private const string DebugInstallerKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\DaldarioLab\kse70";
        
        private const string DebugInstallerValueName = "DebugInstaller";

        /// <summary>
        /// The Conditional attribute removes calls to this method from builds without DEBUG
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void AttachDebuggerIfRequired()
        {
            // GetValue returns the default 0 when the value is missing and null when the key is
            // missing; Convert.ToBoolean turns null and 0 into false and any other number into
            // true.
            var debugInstallerFlagIsOn = Convert.ToBoolean(Registry.GetValue(DebugInstallerKeyName, DebugInstallerValueName, DefaultDebugInstallerFlagValue));

            if (debugInstallerFlagIsOn)
            {
                Debugger.Launch();
            }
        }
    }
}
