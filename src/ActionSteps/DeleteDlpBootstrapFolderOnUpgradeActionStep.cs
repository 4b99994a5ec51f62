/*
 * On an upgrade that includes the service, removes the bootstrap folder under the data path
 * together with all its contents. A file-blocked failure is rethrown as an IOException with a
 * localized message.
 */
using System.IO;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Resources.Strings;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {
	public sealed class DeleteDlpBootstrapFolderOnUpgradeActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		#region IAggregatedActionStep members


		public override bool ShouldExecute {
			get { return IsUpgrade && IsServiceInstalling; }
		}

		public override ActionResult ExecuteAction() {
			ExceptionHandling.SafeHandleFileBlockedError(
				() => {
					string bootstrapFolderPath = Path.Combine(Properties.DataPath, "bootstrap");
					// A missing folder is skipped, so running the step twice, or on a machine
					// without the folder, is not an error.
					if (Directory.Exists(bootstrapFolderPath)) {
						Directory.Delete(bootstrapFolderPath, true);
					}
				},
				exception => {
					throw new IOException(ResourceProvider.GetString_Installer_NotAbleToDeleteDlpBootstrapFolder(), exception);
				});

			return ActionResult.Success;
		}

		#endregion
	}
}
