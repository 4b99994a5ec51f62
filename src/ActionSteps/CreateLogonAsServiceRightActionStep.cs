/*
 * On a fresh install, and only when the configured service account is of the UserAccount type,
 * grants that account the log-on-as-service right, passing its SAM-compatible name.
 */
using Enterprise.Common.Helpers.Win32;
using Enterprise.Installation.CustomActions.Actions;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public class CreateLogonAsServiceRightActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		#region IAggregatedActionStep members


		public override bool ShouldExecute {
			get { return IsInstall && Properties.ServiceAccount.AccountType == ServiceAccountType.UserAccount; }
		}

		public override ActionResult ExecuteAction() {
			LogonAsServiceHelper.AddRights(Properties.ServiceAccount.GetSamCompatibleName());
			return ActionResult.Success;
		}

		#endregion
	}
}
