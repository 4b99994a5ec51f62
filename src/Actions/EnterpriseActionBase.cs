/*
 * Fixes the generic action base to the plain SessionManager and IInstallerEnvironment. Subclasses
 * get Throw error handling unless they pick another mode.
 */
namespace Enterprise.Installation.CustomActions.Actions
{
    public abstract class EnterpriseActionBase : InstallationCustomActionBase<SessionManager, IInstallerEnvironment>
    {
        protected EnterpriseActionBase(IInstallerEnvironment installerEnvironment) : base(installerEnvironment, ErrorHandlingMode.Throw)
        {
        }

        protected EnterpriseActionBase(IInstallerEnvironment installerEnvironment, ErrorHandlingMode errorHandlingMode) : base(installerEnvironment, errorHandlingMode)
        {
        }
    }
}
