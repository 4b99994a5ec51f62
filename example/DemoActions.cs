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
    }

    /// <summary>
    /// Collects the demo product's properties for its deferred actions.
    /// </summary>
    public class DemoSaveAggregatedActionPropertiesAction : SaveAggregatedActionPropertiesAction<SessionManager, DemoActionProperties, IInstallerEnvironment>
    {
        public const string ServiceFeature = "Service";

        public DemoSaveAggregatedActionPropertiesAction(IInstallerEnvironment installerEnvironment)
            : base(installerEnvironment)
        {
        }

        protected override void FillProperties(DemoActionProperties properties)
        {
            properties.IsServiceInstalled = InstallerEnvironment.Session.Features
                .Any(feature => feature.Name == ServiceFeature && IsFeatureActive(properties.InstallationMode, feature));
            properties.SqlServer = SessionManager.SqlServerName;
            properties.DatabaseName = SessionManager.MainDatabaseName;
            properties.SqlAdditionalConnectionParameters = SessionManager.SqlAdditionalConnectionParameters;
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
