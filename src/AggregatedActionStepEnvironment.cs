/*
 * Shared context that AggregatedAction hands to every step: the installer environment, the
 * deserialized properties, a resource provider for the properties' culture and a configuration
 * manager created on demand.
 */
namespace Enterprise.Installation.CustomActions
{
    using Enterprise.Common.Logging;
    using Enterprise.Configuration;

    public class AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties>
        where TInstallerEnvironment : IInstallerEnvironment
        where TProperties : CommonActionProperties
    {
        private IConfigurationManager _configurationManager;
        
        public AggregatedActionStepEnvironment(TInstallerEnvironment installerEnvironment, TProperties properties)
        {
            InstallerEnvironment = installerEnvironment;
            // Reads properties.Culture once here, so a culture code that cannot be resolved fails
            // while the environment is built, before any step is initialized.
            ResourceProvider = installerEnvironment.ResourceProviderFactory.CreateResourceProvider(properties.Culture);
            Properties = properties; 
        }

        public TInstallerEnvironment InstallerEnvironment { get; private set; }

        public IConfigurationManager ConfigurationManager
        {
            // Created on first use from the installation path current at that moment and reused
            // afterwards.
            get { return _configurationManager ?? (_configurationManager = CreateConfigurationManager()); }
        }

        public Enterprise.Common.Localizing.IResourceProvider ResourceProvider { get; private set; }

        public TProperties Properties { get; private set; }

        public void Log(string message, EventSeverity severity = EventSeverity.Info)
        {
            InstallerEnvironment.Logger.Write(severity, message);
        }

        protected virtual IConfigurationManager CreateConfigurationManager()
        {
            return InstallerEnvironment.CreateConfigurationManager(Properties.InstallationPath);
        }
    }
}
