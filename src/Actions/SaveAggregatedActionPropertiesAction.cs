/*
 * Gathers all properties that later deferred actions need into one TProperties object and stores
 * its XML in the session's AggregatedActionProperties. Common paths, versions, mode and account
 * come first, then the SQL connection data, then the subclass-specific values from FillProperties.
 * IsFeatureActive lets subclasses decide, per installation mode, whether a feature's files are or
 * will be present.
 */
namespace Enterprise.Installation.CustomActions.Actions
{
	using Microsoft.Deployment.WindowsInstaller;
	using Enterprise.Common;
	using Enterprise.Common.XmlSerialization;
	using Enterprise.Installation.CustomActions.FileTools;

	public abstract class SaveAggregatedActionPropertiesAction<TSessionManager, TProperties, TInstallerEnvironment> : InstallationCustomActionBase<TSessionManager, TInstallerEnvironment>
		where TSessionManager : SessionManager, new()
		where TProperties : CommonActionProperties, new()
		where TInstallerEnvironment : IInstallerEnvironment
	{
		protected SaveAggregatedActionPropertiesAction(TInstallerEnvironment installerEnvironment)
			: base(installerEnvironment, ErrorHandlingMode.Throw)
		{
		}

		protected override ActionResult ExecuteAction()
		{
			var properties =
				new TProperties
				{
					TempFolder = FileUtils.GetUniqueTempDirectory(),
				};
			FillCommonProperties(properties);
			FillDatabaseConnectionProperties(properties);
			FillProperties(properties);
			IXmlSerializerProvider xmlSerializerProvider = InstallerEnvironment.XmlSerializerProvider;
			// Serializing before HidePassword keeps the password in the stored data, while the
			// second serialization, made after HidePassword, is the one written to the log.
			SessionManager.AggregatedActionProperties = xmlSerializerProvider.Serialize(properties);
			properties.ServiceAccount.HidePassword();
			Log($"Properties={xmlSerializerProvider.Serialize(properties)}");
			return ActionResult.Success;
		}

		private void FillCommonProperties(TProperties properties)
		{
			properties.InstallationPath = SessionManager.InstallDir;
			properties.InstallationLogFilePath = SessionManager.InstallationLogFilePath;
			properties.DataPath = SessionManager.DataDir;
			properties.InstallingVersionString = SessionManager.ProductVersion;
			properties.PreviousInstalledVersionString = SessionManager.PreviousInstalledVersion.ToString();
			properties.InstallationMode = GetInstallationMode();
			properties.CultureCode = InstallerEnvironment.Session.LanguageCode;
			properties.IsSilentInstallation = SessionManager.IsSilentInstallation;
			properties.ServiceAccount = SessionManager.ServiceAccount;
		}

		private void FillDatabaseConnectionProperties(CommonActionProperties properties)
		{
			// When the session holds no SQL connection data, a fresh SqlConnectionData.Create()
			// result is stored instead.
			properties.ConnectionDataForDatabaseCreation = SessionManager.DoesSqlConnectionDataExist ? SessionManager.SqlConnectionData : SqlConnectionData.Create();
			properties.ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer = SessionManager.ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer;
		}

		protected abstract void FillProperties(TProperties properties);

		protected static bool IsFeatureActive(InstallationMode installationMode, FeatureInfo feature)
		{
			switch (installationMode)
			{
				case InstallationMode.Install:
					return feature.RequestState == InstallState.Local;
				case InstallationMode.Upgrade:
					// An upgrade keeps a feature active if it is installed now and not requested
					// absent, or if it is requested local. For example, Current Local with Request
					// Unknown gives true, Current Absent with Request Local gives true, and
					// Current Local with Request Absent gives false.
					return (feature.CurrentState == InstallState.Local && feature.RequestState != InstallState.Absent) || feature.RequestState == InstallState.Local;
				case InstallationMode.Delete:
				case InstallationMode.Repair:
				case InstallationMode.InstallPatch:
				case InstallationMode.DeletePatch:
					// These modes look only at what is installed now and ignore the requested
					// state.
					return feature.CurrentState == InstallState.Local;
				default:
					throw new InvalidEnumValueException(installationMode);
			}
		}
	}
}
