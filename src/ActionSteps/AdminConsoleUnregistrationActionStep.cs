/*
 * Removes the admin console registration when the product is being deleted: ShouldExecute holds
 * only for a delete, and ExecuteAction removes the whole key tree at InstallationRegistryPath
 * under the subclass's LocalMachineKey.
 */
using Enterprise.Common.Helpers;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public abstract class AdminConsoleUnregistrationActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		protected abstract string InstallationRegistryPath { get; }
		protected abstract RegistryKey LocalMachineKey { get; }

		public override bool ShouldExecute {
			get { return IsDelete; }
		}

		public override ActionResult ExecuteAction() {
			// Delete previous registry entries
			SafeRegistryKeyTreeDeleter.Delete(LocalMachineKey, InstallationRegistryPath);
			return ActionResult.Success;
		}
	}
}
