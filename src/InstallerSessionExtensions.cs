/*
 * Reads the CustomActionData property, where Windows Installer places the data passed to a
 * deferred custom action.
 */
namespace Enterprise.Installation.CustomActions
{
    public static class InstallerSessionExtensions
    {
        private const string CustomActionDataKey = "CustomActionData";

        public static string GetCustomActionData(this IInstallerSession session)
        {
            return session[CustomActionDataKey];
        }
    }
}
