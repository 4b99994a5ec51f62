/*
 * Creates the product's SQL database on a fresh install when the subclass reports that the
 * selected features need one. Connection data comes from the installer properties, and maintenance
 * credentials are built with the environment's cryptography codec. SqlHelper.CreateSqlDatabase
 * receives two callbacks, one for the service account permissions and the subclass's
 * SetupDatabase, along with any additional file group names.
 */
using Enterprise.Common.DatabaseAccess;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {
	public abstract class CreateSqlDatabaseActionStepBase<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		protected abstract bool DoSelectedFeaturesRequireDatabaseCreation();
		protected abstract void SetupDatabase(IDatabaseExecuter executer);

		#region IAggregatedActionStep members

		public override bool ShouldExecute {
			get { return IsInstall && DoSelectedFeaturesRequireDatabaseCreation(); }
		}

		public override ActionResult ExecuteAction() {

			var connectionData = Properties.ConnectionDataForDatabaseCreation;
			var credentials = connectionData.GetCredentialsForDatabaseMaintenance(ActionStepEnvironment.InstallerEnvironment.CryptographyCodec);
			SqlHelper.CreateSqlDatabase(connectionData.DatabaseName, connectionData.ServerName, connectionData.AdditionalConnectionParameters,
					credentials, ActionStepEnvironment.ResourceProvider, GrantRequiredPermissionsToWatchdogAccount, SetupDatabase, AdditionalFileGroupNames, ActionStepEnvironment.InstallerEnvironment.Logger);

			return ActionResult.Success;
		}

		/// <summary>
		/// Empty by default, so no additional file group names are passed on; subclasses return
		/// names to add.
		/// </summary>
		protected virtual string[] AdditionalFileGroupNames {
			get { return new string[0]; }
		}

		/// <summary>
		/// Passed to CreateSqlDatabase as a callback. It creates a user for the service account,
		/// using the account name as SQL Server sees it, and grants it the common product
		/// permissions.
		/// </summary>
		protected virtual void GrantRequiredPermissionsToWatchdogAccount(IDatabaseExecuter executer) {
			SqlServerDatabaseUtilities.CreateUserAndGrantHimCommonProductPermissions(executer, Properties.ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer);
		}

		#endregion

	}
}
