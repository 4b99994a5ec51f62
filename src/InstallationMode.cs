/*
 * Installer operation kinds with fixed values, zero through five.
 */
namespace Enterprise.Installation.CustomActions
{
    public enum InstallationMode : uint
    {
        Install = 0,
        Delete = 1,
        Upgrade = 2,
        Repair = 3,
        InstallPatch = 4,
        DeletePatch = 5
    }
}
