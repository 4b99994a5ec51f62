/*
 * Gathers the demo product's settings for its deferred steps. FillProperties fills the
 * DemoActionProperties it is handed: the three feature flags from the session's features, the
 * service port from the SERVICE_PORT property, and the SQL connection data from SessionManager.
 * DemoUnregisterPluginAction only supplies the plugin name that its base class works with.
 */
using System.Globalization;
using System.Linq;
using Enterprise.Installation.CustomActions;
using Enterprise.Installation.CustomActions.Actions;

namespace Example
{
    /// <summary>
    /// The demo product's deferred properties.
    /// </summary>
    public class DemoActionProperties : CommonActionProperties
    {
        public bool IsAdminConsoleInstalled { get; set; }

        public bool IsDatabaseInstalled { get; set; }

        public int ServicePort { get; set; }
    }

    /// <summary>
    /// Collects the demo product's properties for its deferred actions.
    /// </summary>
    public class DemoSaveAggregatedActionPropertiesAction : SaveAggregatedActionPropertiesAction<SessionManager, DemoActionProperties, IInstallerEnvironment>
    {
        public const string ServiceFeature = "Service";
        public const string AdminConsoleFeature = "AdminConsole";
        public const string DatabaseFeature = "Database";
        /// <summary>
        /// The port used when SERVICE_PORT is null or empty.
        /// </summary>
        public const int DefaultServicePort = 13291;

        public DemoSaveAggregatedActionPropertiesAction(IInstallerEnvironment installerEnvironment)
            : base(installerEnvironment)
        {
        }

        /// <summary>
        /// The feature checks read properties.InstallationMode, so that value must already be set
        /// when this override runs.
        /// </summary>
        protected override void FillProperties(DemoActionProperties properties)
        {
            properties.IsServiceInstalled = IsFeatureActive(properties.InstallationMode, ServiceFeature);
            properties.IsAdminConsoleInstalled = IsFeatureActive(properties.InstallationMode, AdminConsoleFeature);
            properties.IsDatabaseInstalled = IsFeatureActive(properties.InstallationMode, DatabaseFeature);
            var servicePort = InstallerEnvironment.Session["SERVICE_PORT"];
            // A null or empty SERVICE_PORT gives 13291, and "8080" gives 8080. Text that is not an
            // integer, or one outside the int range, makes int.Parse throw.
            properties.ServicePort = string.IsNullOrEmpty(servicePort) ? DefaultServicePort : int.Parse(servicePort, CultureInfo.InvariantCulture);
            properties.SqlServer = SessionManager.SqlServerName;
            properties.DatabaseName = SessionManager.MainDatabaseName;
            properties.SqlAdditionalConnectionParameters = SessionManager.SqlAdditionalConnectionParameters;
        }

        private bool IsFeatureActive(InstallationMode installationMode, string featureName)
        {
            // Names must match exactly, case included, and no feature of that name gives false.
            // Among features that share a name, one active feature is enough. The base class's
            // overload decides whether each feature counts as active in the given mode.
            return InstallerEnvironment.Session.Features.Any(feature => feature.Name == featureName && IsFeatureActive(installationMode, feature));
        }
    }

    public class DemoUnregisterPluginAction : UnregisterSolvenoPluginActionBase
    {
        public DemoUnregisterPluginAction(IInstallerEnvironment installerEnvironment)
            : base(installerEnvironment)
        {
        }

        protected override string SolvenoPluginName
        {
            get { return "DemoPlugin"; }
        }
    }
}
