/*
 * Shared names for the installer process, installer component id, LocalSystem account and one
 * service.
 */
using Enterprise.Installation.CustomActions.ActionSteps;

namespace Enterprise.Installation.CustomActions
{
    public static class Constants
    {
        public const string MsiProcessName = "msiexec";
        public const string InstallerComponentId = "Installer";
        public const string LocalSystemAccountName = "LocalSystem";
        public const string KlNagentServiceName = "klnagent";
    }
}
