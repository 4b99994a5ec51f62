/*
 * Builds the services that custom actions share from the installer session. These are logging,
 * resource providers, the XML serializer chain, machine-specific cryptography, user interaction,
 * Active Directory helpers and a factory for configuration managers. The session-language resource
 * provider exists only when the session reports a nonzero language code; otherwise reading
 * ResourceProvider fails through the guard, and callers must create providers through
 * ResourceProviderFactory. Storage factories and default subsets are virtual, so derived
 * environments can change what configuration managers are built from.
 */
namespace Enterprise.Installation.CustomActions
{
    using System.Globalization;
    using Enterprise.Common;
    using Enterprise.Common.ActiveDirectory;
    using Enterprise.Common.Aop;
    using Enterprise.Common.Localizing;
    using Enterprise.Common.Logging;
    using Enterprise.Common.XmlSerialization;
    using Enterprise.Configuration;
    using Enterprise.Configuration.Cryptography;
    using Enterprise.Configuration.Loader;
    using Enterprise.Configuration.Logging;
    using Enterprise.Configuration.Storage;

    public class InstallerEnvironment : IInstallerEnvironment
    {
        private IResourceProvider _resourceProvider;

        public InstallerEnvironment(
            IInstallerSession installerSession,
            IInstallerSessionLogger installerSessionLogger,
            IInstallationProgressConsumer installationProgressConsumer,
            IResourceProviderFactory resourceProviderFactory,
            IResourceProvider invariantResourceProvider)
        {
            Session = installerSession;
            Logger = installerSessionLogger;
            ResourceProviderFactory = resourceProviderFactory;

            // A language code of 0 leaves the resource provider null; the warning about it is
            // written at the end of the constructor.
            var bLanguageCodeIsCorrect = Session.LanguageCode != 0;
            if (bLanguageCodeIsCorrect)
            {
                ResourceProvider = resourceProviderFactory.CreateResourceProvider(
                    new CultureInfo(Session.LanguageCode));
            }

            InvariantResourceProvider = invariantResourceProvider;

            // Each layer wraps the next. This is the provider the step properties are deserialized
            // with and the one passed to configuration managers.
            XmlSerializerProvider = new XmlSerializersCache(
                new NullableTypesSupportingXmlSerializersProvider(
                    new StoredXmlSerializersProvider("StoredSerializers")));
            
            CryptographyCodec = new LocalMachineSpecificCryptographyCodec();

            InstallationProgressConsumer = installationProgressConsumer;
            // Shares the same session, logger and progress consumer as this environment.
            UserInteractionPerformer = new UserInteractionPerformer(
                Session,
                installerSessionLogger,
                installationProgressConsumer);

            DirectoryEntryFactory = new DirectoryEntryFactory(Logger, true, false);
            ActiveDirectoryPartitionResolver = new ActiveDirectoryPartitionResolver(DirectoryEntryFactory, Logger);
            // Calls GetEnglishResourceProvider, which needs ResourceProviderFactory, so that
            // assignment must stay above this line; the paths provider gets English resources
            // whatever the session language.
            WellKnownActiveDirectoryPathsProvider = new global::Common.ActiveDirectoryConfigurationStorage.WellKnownActiveDirectoryPathsProvider(
                GetEnglishResourceProvider(),
                ActiveDirectoryPartitionResolver);
            SubsetContainerManager = new global::Common.Configuration.BigListStorage.ActiveDirectorySubsetContainersManager(DirectoryEntryFactory, Logger);

            // Logged last, after the logger and every other service exist.
            if (!bLanguageCodeIsCorrect)
            {
                Logger.Write(EventSeverity.Warning, "Could not create a valid ResourceProvider for Session.LanguageCode = " + Session.LanguageCode);
            }
        }

        public global::Common.Configuration.ISubsetContainersManager SubsetContainerManager { get; }

        public IInstallerSession Session { get; private set; }

        public IResourceProvider ResourceProvider
        {
            get
            {
                // Fails with this message instead of returning null when the constructor could not
                // create the provider.
                Guard.CheckNotNull(
                    _resourceProvider,
                    "You can not use IInstallerEnvironment.ResourceProvider in a deferred custom action. Use IInstallerEnvironment.ResourceProviderFactory or GetEnglishResourceProvider() extension method instead.");

                return _resourceProvider;
            }

            private set { _resourceProvider = value; }
        }

        public IResourceProvider InvariantResourceProvider { get; private set; }

        public IResourceProviderFactory ResourceProviderFactory { get; private set; }

        public IXmlSerializerProvider XmlSerializerProvider { get; private set; }

        public ICryptographyCodec CryptographyCodec { get; private set; }

        public IUserInteractionPerformer UserInteractionPerformer { get; private set; }

        public IInstallerSessionLogger Logger { get; private set; }

        /// <summary>
        /// A new wrapper around Logger is created on every read.
        /// </summary>
        public IVerboseLogger VerboseLogger
        {
            get { return new TrivialVerboseLogger(Logger); }
        }

        public IActiveDirectoryPartitionResolver ActiveDirectoryPartitionResolver { get; }

        public IDirectoryEntryFactory DirectoryEntryFactory { get; }

        public IInstallationProgressConsumer InstallationProgressConsumer { get; private set; }

        /// <summary>
        /// Passes the two virtual methods below as callbacks, so overrides decide the storage and
        /// default subsets of each configuration manager created.
        /// </summary>
        public virtual IConfigurationManager CreateConfigurationManager([NotEmpty] string installationDirectory)
        {
            return StorageConfiguration.Create(
                Logger,
                installationDirectory,
                XmlSerializerProvider,
                CreateStorageFactories,
                StorageConfiguration.NoLoggingAspect,
                StorageConfiguration.UserSpecificCodecProvider,
                GetDefaultSubsetsProvider);
        }

        /// <summary>
        /// Returns one file-based storage rooted at the configuration path; the cast to
        /// IConfigurationLogger throws InvalidCastException if the supplied logger does not
        /// implement it.
        /// </summary>
        protected virtual ISubsetStorageFactory[] CreateStorageFactories(StorageConfigurationParameters parameters)
        {
            return new[]
                       {
                         new SubsetStorageFactorySkeleton(new FileStorageFactory(parameters.ConfigurationPath, 
                             new SerializableConfigurationStorageFactoryParameters(
                                         parameters.XmlSubsetSerializerProvider,
                                         parameters.CryptographyCodecProvider,
                                         (IConfigurationLogger)parameters.Logger)))                       
                       };
        }

        protected global::Common.ActiveDirectoryConfigurationStorage.IWellKnownActiveDirectoryPathsProvider WellKnownActiveDirectoryPathsProvider { get; }

        protected virtual ISubsetsProvider GetDefaultSubsetsProvider(IObjectCreator objectCreator)
        {
            // By default no subsets are preset.
            return new NoSubsetProvider();
        }

        /// <summary>
        /// Some properties (for instance Network service) are written to Windows registry in English only. 
        /// Therefore resources file from which these properties are read must contain English words only.
        /// </summary>
        protected IResourceProvider GetEnglishResourceProvider()
        {
            // A new provider is created on each call.
            return ResourceProviderFactory.CreateResourceProvider(new CultureInfo("en-US"));
        }
    }
}
