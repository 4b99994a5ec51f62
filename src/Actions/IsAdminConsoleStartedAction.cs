/*
 * Holds the installation while the admin console is running, detected through its mutex name. Each
 * time the console is found, the user gets an OK/Cancel warning. OK checks again, and once the
 * console has closed the action returns Success. Cancel, or an InstallCanceledException, leaves
 * the loop and returns UserExit.
 */
using Enterprise.Common.Threading;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	using Enterprise.Common;

	public sealed class IsAdminConsoleStartedAction : EnterpriseActionBase
	{
		public IsAdminConsoleStartedAction(IInstallerEnvironment installerEnvironment)
			: base(installerEnvironment)
		{
		}

		protected override ActionResult ExecuteAction()
		{
			bool keepAskingUser;
			do
			{
				if (!RunningProcessIndicator.IsRunning(SessionManager.AdminConsoleMutexName))
				{
					return ActionResult.Success;
				}

				// The flag is reset before each prompt. Only the OK callback sets it back to true,
				// so any other answer ends the loop.
				keepAskingUser = false;

				try
				{
					InstallerEnvironment.UserInteractionPerformer.ConfirmWithUser(SessionManager.AdminConsoleStartedErrorDlgText, () => keepAskingUser = true, () => { }, InstallerMessageBoxButtons.OkCancel,
																				  InstallerMessageBoxIcon.Exclamation, SilentUserConfirmationMode.DoNotConfirm);
				}
				catch (InstallCanceledException exception)
				{
					Log("Installation was cancelled by user: " + exception);
					keepAskingUser = false;
				}
			} while (keepAskingUser);

			return ActionResult.UserExit;
		}
	}
}
