/*
 * Typed wrapper over Windows Installer session properties shared by the custom actions. It maps
 * each property to a named key and converts values: enums, InstallerBool, XML-serialized
 * connection data and packed version numbers. Most accessors go through GetInNotScheduledRunMode
 * or AssertNotScheduledInstallRunMode, so they throw InvalidOperationException in a scheduled
 * (deferred) run. SqlConnectionData reads CustomActionData there instead. Session must be assigned
 * once before other members are used, since the accessors dereference it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Enterprise.Common;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public class SessionManager
	{
		/// <summary>
		/// Null until the Session setter runs, so reading any property before that fails.
		/// </summary>
		private IInstallerSession _session;
		
		private const string AggregatedActionPropertiesKey = "AGGREGATED_ACTION_PROPERTIES";

		private const string ReinstallModeKey = "REINSTALLMODE";
		private const string RemoveKey = "REMOVE";

		private const string ProductVersionKey = "PRODUCT_VERSION";
		private const string PreviousInstalledVersionRawKey = "PREVIOUS_INSTALLED_VERSION";
		private const string SqlServerNameKey = "SQL_SERVER_NAME";
		private const string BackupDatabaseNameKey = "BACKUP_DATABASE_NAME";
		private const string ErrorSqlConnectionKey = "ERROR_SQL_CONNECTION";

		private const string SqlAccountTypeFromUiKey = "SQL_ACCOUNT_DLG_USER_TYPE";
		private const string SqlAccountPasswordFromUiKey = "SQL_ACCOUNT_DLG_PASSWORD";
		private const string SqlAccountFromUiKey = "SQL_ACCOUNT_DLG_USER";

		private const string SqlConnectionDataKey = "SQL_CONNECTION_DATA";
		private const string SqlConnectionOkKey = "CHECK_SQL_CONNECTION";

		private const string SqlAdditionalParametersKey = "SQL_ADDITIONAL_PARAMETERS";
		private const string AdminConsoleMutexNameKey = "ADMIN_CONSOLE_MUTEX_NAME";
		private const string AdminConsoleStartedErrorDlgTextKey = "ADMIN_CONSOLE_STARTED_ERROR_DLG_TEXT";
		private const string ServiceAccountTypeFromUiKey = "SERVICE_ACCOUNT_DLG_USER_TYPE";
		private const string ServiceAccountPasswordFromUiKey = "SERVICE_ACCOUNT_DLG_PASSWORD";
		private const string ServiceAccountNameFromUiKey = "SERVICE_ACCOUNT_DLG_USER";
		private const string ServiceAccountNameKey = "WATCHDOG_USER_NAME";
		private const string ServiceAccountDomainKey = "WATCHDOG_DOMAIN";
		private const string ServiceAccountUserNameFromThePointOfViewOfSqlServerKey = "SERVICE_ACCOUNT_USER_NAME_FROM_SQL_SERVER";

		private const string InstallDirKey = "INSTALLDIR";
		private const string InstallationLogFilePathKey = "MsiLogFileLocation";
		private const string DataDirKey = "DATADIR";

		private const string IsServiceAccountAcceptableKey = "CHECK_WATCHDOG_ACCOUNT";
		private const string ServiceAccountValidationMessageKey = "ERROR_WATCHDOG_ACCOUNT";
		private const string ProductNameKey = "ProductName";

		private const string IsChangeAccountUserTypeDisabledKey = "DISABLE_CHANGE_ACCOUNT_USER_TYPE";

		private const string ServiceNameKey = "WATCHDOG_SERVICE_NAME";

		private const string UserInterfaceLevelKey = "UILevel";

		/// <summary>
		/// Windows Installer sets UILevel to 2 for a run with no user interface;
		/// IsSilentInstallation compares against this text.
		/// </summary>
		private const string SilentMode = "2";

		/// <summary>
		/// Built anew from the three UI properties on each read, so it reflects the latest dialog
		/// values and throws in scheduled mode just as they do.
		/// </summary>
		public InstallerUserCredential ServiceAccount
		{
			get
			{
				return InstallerUserCredential.Create(ServiceAccountTypeFromUi, ServiceAccountNameFromUi, ServiceAccountPasswordFromUi);
			}
		}

		public IInstallerSession Session
		{
			protected get
			{
				return _session;
			}
			set
			{

				// Rejects a second assignment and a null value, so one manager stays bound to one
				// session.
				Guard.CheckTrue(_session == null, "Session already exists.");
				_session = Guard.GetNotNull(value, "Session");

			}

		}

		public ServiceAccountType ServiceAccountTypeFromUi
		{
			internal get
			{
				return EnumParser.Parse<ServiceAccountType>(GetInNotScheduledRunMode(ServiceAccountTypeFromUiKey));
			}
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[ServiceAccountTypeFromUiKey] = value.ToString();
			}
		}
		public InstallerBool IsChangeAccountUserTypeDisabled
		{
			get { return GetInNotScheduledRunMode(IsChangeAccountUserTypeDisabledKey); }
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[IsChangeAccountUserTypeDisabledKey] = value;
			}
		}

		private string ServiceAccountPasswordFromUi
		{
			get
			{
				return GetInNotScheduledRunMode(ServiceAccountPasswordFromUiKey);
			}
		}

		public string SqlServerName
		{
			get
			{
				// Trimmed on read, so spaces typed around the name never reach the connection
				// checks; the setter stores the value as given.
				return GetInNotScheduledRunMode(SqlServerNameKey).Trim();
			}
			internal set
			{
				AssertNotScheduledInstallRunMode();
				Session[SqlServerNameKey] = value;
			}
		}

		public string MainDatabaseName
		{
			get
			{
				return GetInNotScheduledRunMode(BackupDatabaseNameKey);
			}
		}

		public string SqlAdditionalConnectionParameters
		{
			get
			{
				return GetInNotScheduledRunMode(SqlAdditionalParametersKey);
			}
		}

		public SqlConnectionData SqlConnectionData
		{
			get
			{
				// In a scheduled run only custom action data is readable, so that whole string is
				// parsed as the XML instead of the session property; writing is allowed only
				// outside scheduled mode.
				if (!IsScheduled)
				{
					return DeserializeSqlConnectionData(Session[SqlConnectionDataKey]);
				}
				return DeserializeSqlConnectionData(CustomActionData);
			}
			internal set
			{
				if (IsScheduled)
				{
					throw new InvalidOperationException();
				}
				Session[SqlConnectionDataKey] = SerializeSqlConnectionData(value);
			}
		}

		public string ProductVersion
		{
			get
			{
				return Session[ProductVersionKey];
			}
		}

		internal bool IsSilentInstallation
		{
			get
			{
				// Compared as text; any other UILevel value, including empty, counts as not
				// silent.
				return GetInNotScheduledRunMode(UserInterfaceLevelKey) == SilentMode;
			}
		}

		internal bool IsPatch
		{
			get
			{
				// Any non-empty PATCH value marks a patch run.
				return !String.IsNullOrEmpty(GetInNotScheduledRunMode("PATCH"));
			}
		}

		internal string AdminConsoleMutexName
		{
			get
			{
				return GetInNotScheduledRunMode(AdminConsoleMutexNameKey);
			}
		}

		internal string AdminConsoleStartedErrorDlgText
		{
			get
			{
				return GetInNotScheduledRunMode(AdminConsoleStartedErrorDlgTextKey);
			}
		}

		internal string ServiceName
		{
			get
			{
				return GetInNotScheduledRunMode(ServiceNameKey);
			}
		}

		internal string InstallDir
		{
			get
			{
				return GetInNotScheduledRunMode(InstallDirKey);
			}
		}

		internal string InstallationLogFilePath
		{
			get
			{
				return GetInNotScheduledRunMode(InstallationLogFilePathKey);
			}
		}

        internal string DataDir
		{
			get
			{
				return GetInNotScheduledRunMode(DataDirKey);
			}
		}

		internal string ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer
		{
			get
			{
				return GetInNotScheduledRunMode(ServiceAccountUserNameFromThePointOfViewOfSqlServerKey);
			}
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[ServiceAccountUserNameFromThePointOfViewOfSqlServerKey] = value;
			}
		}

		internal string ServiceAccountDomainForInstaller
		{
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[ServiceAccountDomainKey] = value;
			}
		}

		internal string ServiceAccountNameForInstaller
		{
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[ServiceAccountNameKey] = value;
			}
		}

		internal string ServiceAccountNameFromUi
		{
			private get
			{
				return GetInNotScheduledRunMode(ServiceAccountNameFromUiKey);
			}
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[ServiceAccountNameFromUiKey] = value;
			}
		}

		/// <summary>
		/// Read without the run-mode check, since custom action data is what a scheduled action
		/// receives.
		/// </summary>
		internal string CustomActionData
		{
			get { return _session.GetCustomActionData(); }
		}

		internal InstallerBool IsServiceAccountAcceptable
		{
			get { return GetInNotScheduledRunMode(IsServiceAccountAcceptableKey); }
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[IsServiceAccountAcceptableKey] = value;
			}
		}

		internal string ServiceAccountValidationMessage
		{
			set
			{
				AssertNotScheduledInstallRunMode();
				_session[ServiceAccountValidationMessageKey] = value;
			}
		}

		internal string ProductName
		{
			get
			{
				return GetInNotScheduledRunMode(ProductNameKey);
			}
		}

		internal InstallerBool IsSqlConnectionOk
		{
			set
			{
				AssertNotScheduledInstallRunMode();
				Session[SqlConnectionOkKey] = value;
			}
		}

		internal string SqlAccountFromUi
		{
			get
			{
				AssertNotScheduledInstallRunMode();
				return GetInNotScheduledRunMode(SqlAccountFromUiKey);
			}
			set
			{
				AssertNotScheduledInstallRunMode();
				Session[SqlAccountFromUiKey] = value;
			}
		}

		internal string SqlAccountPasswordFromUi
		{
			get
			{
				return GetInNotScheduledRunMode(SqlAccountPasswordFromUiKey);
			}
		}

		internal SqlAccountType SqlAccountTypeFromUi
		{
			get
			{
				return EnumParser.Parse<SqlAccountType>(GetInNotScheduledRunMode(SqlAccountTypeFromUiKey));
			}
		}

		internal string ErrorSqlConnection
		{
			set
			{
				AssertNotScheduledInstallRunMode();
				Session[ErrorSqlConnectionKey] = value;
			}
		}

		/// <summary>
		/// Reads Session directly without the run-mode check and only tests for a non-empty string;
		/// the XML is not parsed.
		/// </summary>
		internal bool DoesSqlConnectionDataExist
		{
			get
			{
				return !String.IsNullOrEmpty(Session[SqlConnectionDataKey]);
			}
		}

		internal string AggregatedActionProperties
		{
			set
			{
				AssertNotScheduledInstallRunMode();
				Session[AggregatedActionPropertiesKey] = value;
			}
		}

		internal Version PreviousInstalledVersion
		{
			get
			{
				string raw = PreviousInstalledVersionRaw;
				// A missing value maps to UnknownVersion instead of reaching the parse below.
				if (String.IsNullOrEmpty(raw))
				{
					return CommonActionProperties.UnknownVersion;
				}

				// '#' characters are stripped first; UInt32.Parse then throws FormatException on
				// any other non-digit text.
				raw = raw.Replace("#", string.Empty);

				uint version = UInt32.Parse(raw);

				// Top byte is major, next byte minor, low 16 bits build, revision 0; for example
				// "#16908291" is 0x01020003, giving 1.2.3.0.
				return new Version((int)(version >> 24), (int)(version >> 16) & 0xFF, (int)version & 0xFFFF, 0);
			}
		}

		internal string ReinstallMode
		{
			get
			{
				return Session[ReinstallModeKey];
			}
		}

		internal string Remove
		{
			get
			{
				return Session[RemoveKey];
			}
		}

		/// <summary>
		/// Used by every setter and most getters; deferred custom actions cannot read ordinary
		/// session properties, so access there throws with this message.
		/// </summary>
		protected void AssertNotScheduledInstallRunMode()
		{
			if (IsScheduled)
			{
				throw new InvalidOperationException("Session properties are not available in a scheduled (deferred) run.");
			}
		}

		/// <summary>
		/// True for commit and rollback runs as well as any scheduled run, unlike IsScheduled,
		/// which checks the Scheduled flag alone.
		/// </summary>
		internal bool IsScheduledCommitOrRollback
		{
			get
			{
				return _session.GetMode(InstallRunMode.Commit)
					|| _session.GetMode(InstallRunMode.Rollback)
					|| _session.GetMode(InstallRunMode.Scheduled);
			}
		}

		private bool IsScheduled
		{
			get
			{
				return _session.GetMode(InstallRunMode.Scheduled);
			}
		}

		private string PreviousInstalledVersionRaw
		{
			get
			{
				return GetInNotScheduledRunMode(PreviousInstalledVersionRawKey);
			}
		}

		/// <summary>
		/// Paired with SerializeSqlConnectionData: the object is written as XML into UTF-8 bytes
		/// and read back from the UTF-8 bytes of the stored string.
		/// </summary>
		private static SqlConnectionData DeserializeSqlConnectionData(string str)
		{
			var sqlConnectionDataSerializer = new XmlSerializer(typeof(SqlConnectionData));
			using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(str)))
			{
				return (SqlConnectionData)sqlConnectionDataSerializer.Deserialize(mem);
			}
		}

		private static string SerializeSqlConnectionData(SqlConnectionData data)
		{
			var sqlConnectionDataSerializer = new XmlSerializer(typeof(SqlConnectionData));
			using (var mem = new MemoryStream())
			{
				sqlConnectionDataSerializer.Serialize(mem, data);
				return Encoding.UTF8.GetString(mem.ToArray());
			}
		}

		/// <summary>
		/// Shared read path: asserts a non-scheduled run, then reads through the Session getter.
		/// </summary>
		private string GetInNotScheduledRunMode(string key)
		{
			AssertNotScheduledInstallRunMode();
			return Session[key];
		}
	}
}
