/*
 * Registry key paths for plugin, connector and notification data, plus one value name, all built
 * on a shared private root.
 */
namespace Enterprise.Installation.CustomActions.ActionSteps
{
    public static class SolvenoRegistryKeys
    {
        private const string RootPath = @"SOFTWARE\DaldarioLab\Components\34\";
        public const string PluginsPath = RootPath + @"Products";
        public const string ConnectorsPath = RootPath + @"Connectors";
        public const string NotificationsPath = RootPath + @"1103\1.0.0.0";
        public const string ConnectorInstalledKeyName = "ConnInstalled";
    }
}
