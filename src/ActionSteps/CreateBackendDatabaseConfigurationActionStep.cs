/*
 * On a fresh install that includes the service, stores the SQL server name, database name and
 * additional connection parameters from the installer properties in the backend database
 * configuration subset.
 */
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public sealed class CreateBackendDatabaseConfigurationActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		#region IAggregatedActionStep members


		public override bool ShouldExecute {
			get { return IsInstall && IsServiceInstalling; }
		}

		public override ActionResult ExecuteAction() {
			// The base step runs first; the values are then written inside the Modify lambda,
			// which receives the subset to change.
			base.ExecuteAction();

			// Generating XmlConfiguration
			ActionStepEnvironment.ConfigurationManager.Modify<IBackendDatabaseConfiguration2>(subset => {
				subset.SqlServerName = Properties.SqlServer;
				subset.DatabaseName = Properties.DatabaseName;
				subset.AdditionalConnectionParametes = Properties.SqlAdditionalConnectionParameters;
			});

			return ActionResult.Success;
		}

		#endregion
	}
}
