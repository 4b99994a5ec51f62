/*
 * Defines an installer custom action that writes the product version, read from the session
 * manager, to the log as an information event and then reports success.
 */
namespace Enterprise.Installation.CustomActions.Actions
{
    using Enterprise.Common.Logging;
    using Microsoft.Deployment.WindowsInstaller;

    public class LogProductVersionAction : EnterpriseActionBase
    {
        public LogProductVersionAction(IInstallerEnvironment installerEnvironment)
            : base(installerEnvironment)
        {
        }

        /// <summary>
        /// Also forwards an error handling mode to the base class, while the other constructor
        /// leaves that choice to the base.
        /// </summary>
        public LogProductVersionAction(IInstallerEnvironment installerEnvironment, ErrorHandlingMode errorHandlingMode)
            : base(installerEnvironment, errorHandlingMode)
        {
        }

        protected override ActionResult ExecuteAction()
        {
            this.Log("Installing product version is " + this.SessionManager.ProductVersion, EventSeverity.Information);

            // No condition is checked, so success is returned whenever the log call completes.
            return ActionResult.Success;
        }
    }
}
