/*
 * Validates the SQL Server connection details entered in the installer and records the outcome in
 * installer session properties for later steps. ExecuteAction runs a fixed chain. It builds
 * credentials from the UI account choice, checks the server and database names, tries a
 * connection, checks account permissions, and, outside upgrades, inspects any existing database
 * for the expected version table. The chain stops at the first failing step. Each failure sets
 * IsSqlConnectionOk to false, stores its message in ErrorSqlConnection and reports it. Subclasses
 * change the settings source, the skip rule and extra connection checks through the virtual
 * members.
 */
using System.Data.SqlClient;
using System.Net;
using Enterprise.Common;
using Enterprise.Common.DatabaseAccess;
using Enterprise.Common.Helpers.Win32;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Common.Network;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public class CheckSqlConnectionDataAction : EnterpriseActionBase
	{
		/// <summary>
		/// Immutable bundle read by every check in this class; the optional arguments default to
		/// empty strings, so a failover partner is present only when a subclass supplies one.
		/// </summary>
		protected class SqlConnectionSettings
		{
			public SqlConnectionSettings(string sqlServerName, string databaseName,
				string additionalConnectionParameters = "",
				string failoverPartner = "")
			{
				SqlServerName = sqlServerName;
				DatabaseName = databaseName;
				AdditionalConnectionParameters = additionalConnectionParameters;
				FailoverPartner = failoverPartner;
			}

			public string SqlServerName { get; }

			public string DatabaseName { get; }

			public string AdditionalConnectionParameters { get; }

			public string FailoverPartner { get; }
		}

		/// <summary>
		/// Table whose presence marks an existing database as current; CheckDatabaseVersion looks
		/// it up after switching to the target database.
		/// </summary>
		private readonly string _currentVersionTableName;

		public CheckSqlConnectionDataAction(IInstallerEnvironment installerEnvironment,
			string currentVersionTableName)
			: base(installerEnvironment, ErrorHandlingMode.ShowErrorMessage)
		{
			_currentVersionTableName = currentVersionTableName;
		}

		protected override ActionResult ExecuteAction()
		{
			// With the default ShouldCheckAccess, upgrades take this branch, so the isUpgrade test
			// below only matters in subclasses that override it. A skipped check counts as a
			// passed one for anything reading IsSqlConnectionOk.
			if (!ShouldCheckAccess())
			{
				InstallerEnvironment.Logger.WriteInformation("Skip check sql connection action");


				SessionManager.IsSqlConnectionOk = true;
				return ActionResult.Success;
			}


			var credentials = CreateSqlServerCredentials();
			var resourceProvider = InstallerEnvironment.ResourceProvider;

			var sqlSettings = GetSqlSettings();
			var result = CheckConnection(credentials, sqlSettings, resourceProvider);
			if (result != ActionResult.Success)
			{
				return result;
			}

			bool isUpgrade = GetInstallationMode() == InstallationMode.Upgrade;
			// Permissions are checked in every mode that reaches here; for example, an Install run
			// that passes goes on to CheckDatabaseVersion, while an Upgrade run returns the
			// permission result as is.
			result = CheckDatabasePermissions(credentials, sqlSettings, resourceProvider);

			if (result == ActionResult.Success && !isUpgrade)
			{
				return CheckDatabaseVersion(credentials, sqlSettings, resourceProvider);
			}

			return result;
		}

		/// <summary>
		/// Defaults to the session's server name, main database name and extra parameters, with no
		/// failover partner; override to validate a different database.
		/// </summary>
		protected virtual SqlConnectionSettings GetSqlSettings()
		{
			return new SqlConnectionSettings(
				SessionManager.SqlServerName,
				SessionManager.MainDatabaseName,
				SessionManager.SqlAdditionalConnectionParameters);
		}

		protected virtual bool ShouldCheckAccess()
		{
			return GetInstallationMode() != InstallationMode.Upgrade;
		}

		/// <summary>
		/// Passed to SqlHelper.CheckConnection as a delegate that receives an executer; the base
		/// adds no check and returns an empty string.
		/// </summary>
		protected virtual string PerformAdditionalDatabaseConnectionChecks(IDatabaseExecuter executer)
		{
			return string.Empty;
		}

		/// <summary>
		/// Only the UserAccount type carries a user name and password from the dialog; every other
		/// account type yields empty credentials.
		/// </summary>
		private Credentials CreateSqlServerCredentials()
		{
			if (SessionManager.SqlAccountTypeFromUi != SqlAccountType.UserAccount)
			{
				return Credentials.CreateEmptyCredentials();
			}

			var account = InstallerUserCredential.Create(
				ServiceAccountType.UserAccount,
				SessionManager.SqlAccountFromUi,
				SessionManager.SqlAccountPasswordFromUi);

			return Credentials.CreateCredentialsForDatabaseMaintenance(account.GetNetworkCredential());
		}

		private ActionResult CheckConnection(Credentials credentials,
			SqlConnectionSettings sqlConnectionSettings,
			IResourceProvider resourceProvider)
		{
			// Checks run from cheapest to costliest: empty server name, empty database name, local
			// alias on install, then a real connection attempt; each early exit goes through
			// OnError.
			if (string.IsNullOrEmpty(sqlConnectionSettings.SqlServerName))
			{
				return OnError(resourceProvider.GetString_Installer_EmptySqlConnectionString());
			}

			if (string.IsNullOrEmpty(sqlConnectionSettings.DatabaseName))
			{
				return OnError(resourceProvider.GetString_Installer_DatabaseNameCannotBeEmpry());
			}

			if ((GetInstallationMode() == InstallationMode.Install)
				&& IsLocalServerNameAliasUsedInSqlServerName(sqlConnectionSettings.SqlServerName))
			{
				return OnError(resourceProvider.GetString_Installer_LocalServerNameAliasCannotBeUsedInSqlServerName());
			}


			// Stored before connecting so the data is in the session when the attempt succeeds; on
			// failure OnError overwrites it with an empty instance.
			SessionManager.SqlConnectionData = CreateSqlConnectionData(
				sqlConnectionSettings.SqlServerName,
				sqlConnectionSettings.DatabaseName,
				credentials.NetworkCredential,
				sqlConnectionSettings.AdditionalConnectionParameters);

			string message;
			if (!TryConnectToSqlServer(sqlConnectionSettings, credentials, out message))
			{
				return OnError(message);
			}

			return ActionResult.Success;
		}

		private ActionResult CheckDatabasePermissions(Credentials credentials,
			SqlConnectionSettings sqlConnectionSettings,
			IResourceProvider resourceProvider)
		{
			string errorMessage;
			bool checkResult = SqlHelper.CheckAccountSqlPermissions(
				sqlConnectionSettings.DatabaseName,
				sqlConnectionSettings.SqlServerName,
				sqlConnectionSettings.AdditionalConnectionParameters,
				resourceProvider,
				credentials,
				InstallerEnvironment.Logger,
				out errorMessage,
				sqlConnectionSettings.FailoverPartner);

			if (!checkResult)
			{
				return OnError(errorMessage);
			}

			return ActionResult.Success;
		}

		private ActionResult CheckDatabaseVersion(Credentials credentials,
			SqlConnectionSettings sqlConnectionSettings, 
			IResourceProvider resourceProvider)
		{
			// The connection is created with an empty string in place of a database, and the
			// target database is switched to only after it has been found to exist.
			string clientHostName = string.Empty;

			using (SqlConnection sqlConnection = SqlHelper.CreateSqlConnection(
				sqlConnectionSettings.SqlServerName, sqlConnectionSettings.AdditionalConnectionParameters, credentials, resourceProvider, string.Empty, clientHostName))
			{
				IInstallerSessionLogger logger = InstallerEnvironment.Logger;
				using (var executer = new DatabaseExecuter(sqlConnection, logger))
				{
					// Three outcomes let installation go on: no database yet, a database with no
					// objects, or one holding the current-version table; anything else is treated
					// as an older schema.
					if (!SqlServerDatabaseUtilities.DatabaseExists(executer, sqlConnectionSettings.DatabaseName))
					{
						logger.WriteInformation("There is no database. New one will be created later.");
						return ActionResult.Success;
					}

					executer.ChangeDatabase(sqlConnectionSettings.DatabaseName);

					logger.WriteInformation("It looks like database is already exist. Trying to check version.");

					if (SqlServerDatabaseUtilities.IsDatabaseEmpty(executer))
					{
						logger.WriteInformation("Database is empty. Installation will continue.");
						return ActionResult.Success;
					}
					if (SqlServerDatabaseUtilities.TableExists(executer, _currentVersionTableName))
					{
						logger.WriteInformation("Latest version of database found. Installation will continue.");
						return ActionResult.Success;
					}

					// Mirrors OnError's session updates but keeps the stored SqlConnectionData and
					// logs at information level instead of as an error.
					logger.WriteInformation("Unfortunately there is old version of database. Installation cannot be completed.");
					SessionManager.IsSqlConnectionOk = false;
					string errorMessage = resourceProvider.GetString_Installation_OldDbVersionFoundDuringInstallation();
					SessionManager.ErrorSqlConnection = errorMessage;
					InstallerEnvironment.InstallationProgressConsumer.LogMessage(errorMessage, EventSeverity.Error);
					return ActionResult.Failure;
				}

			}
		}

		private bool TryConnectToSqlServer(SqlConnectionSettings sqlConnectionSettings,
			Credentials credential,
			out string errorMessage)
		{
			// fullErrorInfo holds the detailed failure text, which goes only to the log, while
			// errorMessage is what the caller shows.
			string fullErrorInfo = string.Empty;
			if (SqlHelper.CheckConnection(
				sqlConnectionSettings.SqlServerName,
				sqlConnectionSettings.DatabaseName,
				sqlConnectionSettings.AdditionalConnectionParameters,
				credential,
				InstallerEnvironment.ResourceProvider,
				InstallerEnvironment.Logger,
				out errorMessage,
				out fullErrorInfo,
				PerformAdditionalDatabaseConnectionChecks,
				sqlConnectionSettings.FailoverPartner))
			{
				SessionManager.IsSqlConnectionOk = true;
				return true;
			}

			SessionManager.IsSqlConnectionOk = false;
			InstallerEnvironment.Logger.WriteInformation(fullErrorInfo);
			return false;
		}

		/// <summary>
		/// Common failure path: resets stored connection data to an empty instance, flags the
		/// connection as not OK, keeps the message for the UI, logs and reports it, and returns
		/// Failure for the caller to pass back.
		/// </summary>
		private ActionResult OnError(string errorMessage)
		{
			SessionManager.SqlConnectionData = SqlConnectionData.Create();
			SessionManager.IsSqlConnectionOk = false;
			SessionManager.ErrorSqlConnection = errorMessage;
			InstallerEnvironment.Logger.WriteError("Error: " + errorMessage);
			InstallerEnvironment.InstallationProgressConsumer.LogMessage(errorMessage, EventSeverity.Error);
			return ActionResult.Failure;
		}

		private SqlConnectionData CreateSqlConnectionData(string serverName, string databaseName,
			NetworkCredential credential, string additionalConnectionParameters)
		{
			SqlConnectionData sqlConnectionData;
			// Only a user account stores domain, user name and a password encoded with the
			// cryptography codec; the credential is read only in this branch, so other account
			// types never touch it.
			if (SessionManager.SqlAccountTypeFromUi == SqlAccountType.UserAccount)
			{
				sqlConnectionData = new SqlConnectionData
				{
					AccountType = SessionManager.SqlAccountTypeFromUi,
					ServerName = serverName,
					Domain = credential.Domain,
					UserName = credential.UserName,
					EncryptedPassword = InstallerEnvironment.CryptographyCodec.Encode(credential.Password)
				};
			}
			else
			{
				sqlConnectionData = SqlConnectionData.Create();
				sqlConnectionData.AccountType = SessionManager.SqlAccountTypeFromUi;
				sqlConnectionData.ServerName = serverName;
			}

			sqlConnectionData.DatabaseName = databaseName;
			sqlConnectionData.AdditionalConnectionParameters = additionalConnectionParameters;

			return sqlConnectionData;
		}

		/// <summary>
		/// Returns false when no server part can be extracted, so a name that cannot be parsed is
		/// not rejected by this check.
		/// </summary>
		private static bool IsLocalServerNameAliasUsedInSqlServerName(string sqlServerName)
		{
			string serverName;
			return sqlServerName.TryGetServerNameFromSqlServerName(out serverName) && serverName.IsLocalServerNameAlias();
		}
	}
}
