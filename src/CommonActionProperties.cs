namespace Enterprise.Installation.CustomActions
{
    using System;
    using System.Globalization;
    using System.Xml.Serialization;
    using Enterprise.Common;
    using Enterprise.Common.DatabaseAccess;
    using Enterprise.Installation.CustomActions.Actions;

    /// <summary>
    /// Represents collection of custom action installation properties.
    /// </summary>
    [NullIsOkForMembers]
    public class CommonActionProperties
    {
        /// <summary>
        /// Gets the installation directory.
        /// </summary>
        public string InstallationPath { get; set; } = string.Empty;

        /// <summary>
        /// Gets the path to the installation log file. MSI-specific.
        /// </summary>
        public string InstallationLogFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Gets the path to the folder that contains mutable application data.
        /// </summary>
        public string DataPath { get; set; } = string.Empty;

        /// <summary>
        /// String representation of the <see cref="P:InstallingVersion"/>.
        /// </summary>
        public string InstallingVersionString { get; set; } = string.Empty;

        /// <summary>
        /// String representation of the <see cref="P:PreviousInstalledVersion"/>.
        /// </summary>
        public string PreviousInstalledVersionString { get; set; } = string.Empty;

        /// <summary>
        /// Not set at construction, so the enum's default value applies when the serialized data
        /// omits it.
        /// </summary>
        public InstallationMode InstallationMode { get; set; }

        /// <summary>
        /// Overwritten from the installer run mode after deserialization, so any serialized value
        /// is ignored.
        /// </summary>
        public InstallationState InstallationState { get; set; }

        public SqlConnectionData ConnectionDataForDatabaseCreation { get; set; } = SqlConnectionData.Create();

        /// <summary>
        /// Gets the version of the product being installed.
        /// </summary>
        [XmlIgnore]
        public Version InstallingVersion
        {
            // Throws when InstallingVersionString is empty (its default), so it must be set before
            // this is read.
            get { return new Version(InstallingVersionString); }
        }

        /// <summary>
        /// Gets the version of the product being upgraded.
        /// </summary>
        [XmlIgnore]
        public Version PreviousInstalledVersion
        {
            // Throws when PreviousInstalledVersionString is empty, for example on a first install
            // where no previous version exists.
            get { return new Version(PreviousInstalledVersionString); }
        }

        /// <summary>
        /// Gets the name of the account that is to be used as the primary identity
        /// of the service process.
        /// </summary>
        public InstallerUserCredential ServiceAccount { get; set; } = new InstallerUserCredential();

        /// <summary>
        /// Gets a flag that indicates whether the service is to be installed.
        /// </summary>
        public bool IsServiceInstalled { get; set; }

        /// <summary>
        /// Gets a value indicating whether slient installation.
        /// </summary>
        public bool IsSilentInstallation { get; set; }

        public string TempFolder { get; set; } = string.Empty;

        public string SqlServer { get; set; } = string.Empty;

        public string DatabaseName { get; set; } = string.Empty;

        public string SqlAdditionalConnectionParameters { get; set; } = string.Empty;

        public ConnectionParameters DatabaseConnectionParameters
        {
            get
            {
                return new ConnectionParameters(
                    SqlServer,
                    DatabaseName,
                    SqlAdditionalConnectionParameters);
            }
        }

        /// <summary>
        /// Service account name from the point of view of the SQL Server.
        /// </summary>
        public string ServiceAccountSamCompatibleNameFromThePointOfViewOfSqlServer { get; set; }

        /// <summary>
        /// Zero, the default, gives the invariant culture.
        /// </summary>
        public int CultureCode { get; set; }

        [XmlIgnore]
        public CultureInfo Culture
        {
            // Other codes get a new CultureInfo on each read; an unknown code throws
            // CultureNotFoundException.
            get { return CultureCode == 0 ? CultureInfo.InvariantCulture : new CultureInfo(CultureCode); }
        }

        public static Version UnknownVersion
        {
            // Version() is 0.0, used as the marker for an unknown version.
            get { return new Version(); }
        }

        /// <summary>
        /// Gets or sets a possible previous product registry entries;
        /// format is "name,version;name,version;...".
        /// </summary>
        public string PreviousProductRegistryEntries { get; set; }

        public string FailoverServerName { get; set; }

        public bool IsPatch { get; set; }
    }
}
