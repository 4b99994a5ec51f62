/*
 * The three phases an action step runs in.
 */
namespace Enterprise.Installation.CustomActions
{
    public enum InstallationState
    {
        Execute,
        Rollback,
        Commit
    }
}
