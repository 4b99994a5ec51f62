/*
 * Uses DeleteProductFilesActionStep on upgrades only, with a one-item list naming a single
 * assembly in the installation folder.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public sealed class DeleteMovedAssembliesForUpgradeActionStep<TInstallerEnvironment, TProperties>
		: DeleteProductFilesActionStep<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {
		public DeleteMovedAssembliesForUpgradeActionStep()
			: base(new[] { "Enterprise.Dlp.Interop.dll" }) {
		}

		public override bool ShouldExecute {
			get { return IsUpgrade; }
		}
	}
}
