/*
 * Validates the service account chosen in the installer UI against Windows and SQL Server and
 * records the verdict in session properties. ExecuteAction first copies the account's domain and
 * user name into installer properties. For the Local type it then only resolves how SQL Server
 * names the local system account, and stops. For other types it runs credential, SQL and extra
 * checks in order, stopping at the first failure. A silent install turns a failure into an
 * exception, while an interactive one stores the message for the dialog.
 */
using System;
using Enterprise.Common;
using Enterprise.Common.DatabaseAccess;
using Enterprise.Common.Helpers.Win32;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public class ProcessWatchdogAccountSettingsAction<TInstallerEnvironment> : InstallationCustomActionBase<SessionManager, TInstallerEnvironment>
		where TInstallerEnvironment : IInstallerEnvironment
	{
		public ProcessWatchdogAccountSettingsAction(TInstallerEnvironment installerEnvironment)
			: base(installerEnvironment, ErrorHandlingMode.Throw)
		{ }

		protected override ActionResult ExecuteAction()
		{
			SessionManager.ServiceAccountDomainForInstaller = SessionManager.ServiceAccount.Domain;
			SessionManager.ServiceAccountNameForInstaller = SessionManager.ServiceAccount.UserName;

			string validationMessage;

			bool isSystem = SessionManager.ServiceAccountTypeFromUi == ServiceAccountType.Local;
			if (isSystem)
			{
				SessionManager.ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer =
					SqlHelper.GetLocalSystemAccountFromThePointOfViewOfSqlServer(
						SessionManager.SqlConnectionData.ServerName,
						SessionManager.SqlAdditionalConnectionParameters,
						SessionManager.SqlConnectionData.GetCredential(
							InstallerEnvironment.CryptographyCodec),
						InstallerEnvironment.ResourceProvider,
						InstallerEnvironment.Logger);

				return ActionResult.Success;
			}
			string databaseAccountSamCompatibleName = String.Empty;

			// The && chain short-circuits, so validationMessage holds the first failing check's
			// message, and databaseAccountSamCompatibleName stays empty if the credential check
			// fails before IsSqlCheckPassed runs.
			SessionManager.IsServiceAccountAcceptable = 
				Impersonator.IsCredentialValid(SessionManager.ServiceAccount.GetNetworkCredential(), 
						InstallerEnvironment.ResourceProvider, InstallerEnvironment.Logger, out validationMessage)
				&& IsSqlCheckPassed(out databaseAccountSamCompatibleName, out validationMessage)
				&& RunAdditionalValidations(out validationMessage);

			if (!SessionManager.IsServiceAccountAcceptable)
			{
				if (SessionManager.IsSilentInstallation)
				{
					throw new ApplicationException(validationMessage);
				}

				SessionManager.ServiceAccountValidationMessage = validationMessage;
			}

			SessionManager.ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer =
				databaseAccountSamCompatibleName;

			return ActionResult.Success;
		}

		/// <summary>
		/// Hook for subclasses; the base always passes with an empty message.
		/// </summary>
		protected virtual bool RunAdditionalValidations(out string errorMessage)
		{
			errorMessage = String.Empty;
			return true;
		}

		/// <summary>
		/// A missing SQL Server login is not a failure: the account's SAM-compatible name is used
		/// instead and the check passes. Only an existing login has its permissions on the target
		/// database checked.
		/// </summary>
		private bool IsSqlCheckPassed(out string databaseAccountSamCompatibleName, out string errorMessage)
		{
			errorMessage = String.Empty;
			bool isSqlServerLoginFound = SqlHelper.TryGetSqlServerLoginForAccount(
				SessionManager.SqlConnectionData.ServerName,
				SessionManager.SqlAdditionalConnectionParameters,
				InstallerEnvironment.ResourceProvider,
				Credentials.CreateSqlAccessCredentials(SessionManager.ServiceAccount.GetNetworkCredential()),
				out databaseAccountSamCompatibleName, out errorMessage);

			if (!isSqlServerLoginFound)
			{
				databaseAccountSamCompatibleName = SessionManager.ServiceAccount.GetSamCompatibleName();
				return true;
			}

			return SqlHelper.CheckAccountSqlPermissions(
				SessionManager.SqlConnectionData.DatabaseName,
				SessionManager.SqlConnectionData.ServerName,
				SessionManager.SqlAdditionalConnectionParameters,
				InstallerEnvironment.ResourceProvider,
				Credentials.CreateSqlAccessCredentials(SessionManager.ServiceAccount.GetNetworkCredential()),
				InstallerEnvironment.Logger,
				out errorMessage,
				failoverPartner: string.Empty);
		}
	}
}
