/*
 * A serializable value that holds SQL connection settings: the account type, user name, password
 * in encoded form, domain, database, server and additional connection parameters. Both credential
 * methods decode the password with the caller's codec only when the account type is UserAccount.
 * Any other type yields empty credentials without touching the password. Create returns a
 * CurrentAccount instance with every string empty.
 */
using System;
using System.Net;
using Enterprise.Configuration.Cryptography;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Enterprise.Common;namespace Enterprise.Installation.CustomActions.Actions {

	[Serializable]
	public struct SqlConnectionData {
		public SqlConnectionData(SqlAccountType accountType, string userName, string encryptedPassword, string domain, string databaseName,
			string serverName, string additionalConnectionParameters)
			: this() {
			// public holder of data: no verification/security checks
			AccountType = accountType;
			UserName = userName;
			EncryptedPassword = encryptedPassword;
			Domain = domain;
			DatabaseName = databaseName;
			ServerName = serverName;
			AdditionalConnectionParameters = additionalConnectionParameters;
		}

		public static SqlConnectionData Create() {
			return new SqlConnectionData(SqlAccountType.CurrentAccount, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
		}

		#region properties

		public SqlAccountType AccountType { get; set; }
		public string UserName { get; set; }
		public string EncryptedPassword { get; set; }
		public string Domain { get; set; }
		public string DatabaseName { get; set; }
		public string ServerName { get; set; }
		public string AdditionalConnectionParameters { get; set; }

		#endregion

		#region methods

		/// <summary>
		/// For a UserAccount, wraps a NetworkCredential built from the user name, the decoded
		/// password and the domain in SQL access credentials.
		/// </summary>
		public Credentials GetCredential(ICryptographyCodec cryptographyCodec) {
			return AccountType == SqlAccountType.UserAccount
					? Credentials.CreateSqlAccessCredentials(new NetworkCredential(UserName, cryptographyCodec.Decode(EncryptedPassword), Domain))
					: Credentials.CreateEmptyCredentials();
		}

		/// <summary>
		/// Makes the same account-type choice as GetCredential but builds maintenance credentials;
		/// CreateSqlDatabaseActionStepBase uses this method when it creates the database.
		/// </summary>
		public Credentials GetCredentialsForDatabaseMaintenance(ICryptographyCodec cryptographyCodec) {
			return AccountType == SqlAccountType.UserAccount
					? Credentials.CreateCredentialsForDatabaseMaintenance(new NetworkCredential(UserName, cryptographyCodec.Decode(EncryptedPassword), Domain))
					: Credentials.CreateEmptyCredentials();
		}

		#endregion
	}
}
