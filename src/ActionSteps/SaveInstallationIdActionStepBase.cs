/*
 * On a fresh install, loads the installation identity subset, assigns it a newly generated GUID
 * and saves it back. Other runs leave the stored identifier unchanged.
 */
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Updates;
using Microsoft.Deployment.WindowsInstaller;
using System;

namespace Enterprise.Installation.CustomActions.ActionSteps {
	public class SaveInstallationIdActionStepBase<TInstallerEnvironment, TProperties>
	: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
	where TInstallerEnvironment : IInstallerEnvironment
	where TProperties : CommonActionProperties {
		
		#region IAggregatedActionStep members

		public override bool ShouldExecute {
			get { return IsInstall; }
		}

		public override ActionResult ExecuteAction() {
			var installationIdentityConfiguration = ActionStepEnvironment.ConfigurationManager.Load<IInstallationIdentitySubset>();
			installationIdentityConfiguration.InstallationIdentifier = Guid.NewGuid();
			ActionStepEnvironment.ConfigurationManager.Save(installationIdentityConfiguration);
			return ActionResult.Success;
		}

		#endregion
	}
}
