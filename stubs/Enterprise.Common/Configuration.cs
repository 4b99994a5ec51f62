// Replacement of the maker's framework (Enterprise.Configuration): configuration subsets kept as XML files
// under the installation directory, and the DPAPI codec. See the README.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Enterprise.Configuration
{
    public interface IConfigurationManager
    {
        void Modify<TSubset>(Action<TSubset> modifier);

        TSubset Load<TSubset>();

        void Save<TSubset>(TSubset subset);
    }
}

namespace Enterprise.Configuration.Cryptography
{
    public interface ICryptographyCodec
    {
        string Encode(string value);

        string Decode(string value);
    }

    /// <summary>
    /// Encrypts with DPAPI, so that only this machine (or, for the user scope, this user) can decrypt.
    /// </summary>
    public class LocalMachineSpecificCryptographyCodec : ICryptographyCodec
    {
        private readonly DataProtectionScope _scope;

        public LocalMachineSpecificCryptographyCodec(DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            _scope = scope;
        }

        public string Encode(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, _scope));
        }

        public string Decode(string value)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, _scope));
        }
    }
}

namespace Enterprise.Configuration.Subsets.DeploymentInformation
{
    public interface IBackendDatabaseConfiguration2
    {
        string SqlServerName { get; set; }

        string DatabaseName { get; set; }

        string AdditionalConnectionParametes { get; set; }
    }

    public class BackendDatabaseConfiguration : IBackendDatabaseConfiguration2
    {
        public string SqlServerName { get; set; }

        public string DatabaseName { get; set; }

        public string AdditionalConnectionParametes { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.Updates
{
    public interface IInstallationIdentitySubset
    {
        Guid InstallationIdentifier { get; set; }
    }

    public class InstallationIdentitySubset : IInstallationIdentitySubset
    {
        public Guid InstallationIdentifier { get; set; }
    }
}

namespace Enterprise.Configuration.Client
{
    public static class ConnectionTimeout
    {
        public static TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(30);
    }
}

namespace Enterprise.Configuration.Logging
{
    public interface IConfigurationLogger
    {
        void LogSubsetIsCorrupted(string serializedSubsetContent);
    }
}

namespace Enterprise.Configuration.Storage
{
    using Enterprise.Common.XmlSerialization;
    using Enterprise.Configuration.Cryptography;
    using Enterprise.Configuration.Logging;

    /// <summary>
    /// Loads and saves subsets by their concrete type; Load gives null where the storage holds none.
    /// </summary>
    public interface ISubsetStorageFactory
    {
        object Load(Type subsetType);

        void Save(Type subsetType, object subset);
    }

    public class SerializableConfigurationStorageFactoryParameters
    {
        public SerializableConfigurationStorageFactoryParameters(IXmlSerializerProvider xmlSubsetSerializerProvider, Func<ICryptographyCodec> cryptographyCodecProvider, IConfigurationLogger logger)
        {
            XmlSubsetSerializerProvider = xmlSubsetSerializerProvider;
            CryptographyCodecProvider = cryptographyCodecProvider;
            Logger = logger;
        }

        public IXmlSerializerProvider XmlSubsetSerializerProvider { get; }

        /// <summary>
        /// The codec for secret values of subsets; none of the subsets here holds one.
        /// </summary>
        public Func<ICryptographyCodec> CryptographyCodecProvider { get; }

        public IConfigurationLogger Logger { get; }
    }

    /// <summary>
    /// Keeps each subset in the file CONFIGURATION-PATH/Configuration/SUBSET.xml.
    /// </summary>
    public class FileStorageFactory
    {
        private readonly string _configurationPath;

        public FileStorageFactory(string configurationPath, SerializableConfigurationStorageFactoryParameters parameters)
        {
            _configurationPath = Path.Combine(configurationPath, "Configuration");
            Parameters = parameters;
        }

        public SerializableConfigurationStorageFactoryParameters Parameters { get; }

        /// <summary>
        /// The stored content, or null where there is no file.
        /// </summary>
        public string Read(string subsetName)
        {
            var path = GetPath(subsetName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Write(string subsetName, string content)
        {
            Directory.CreateDirectory(_configurationPath);
            File.WriteAllText(GetPath(subsetName), content);
        }

        private string GetPath(string subsetName)
        {
            return Path.Combine(_configurationPath, subsetName + ".xml");
        }
    }

    /// <summary>
    /// Serializes subsets into a storage; a stored subset that no longer reads is reported and treated as none.
    /// </summary>
    public class SubsetStorageFactorySkeleton : ISubsetStorageFactory
    {
        private readonly FileStorageFactory _storageFactory;

        public SubsetStorageFactorySkeleton(FileStorageFactory storageFactory)
        {
            _storageFactory = storageFactory;
        }

        public object Load(Type subsetType)
        {
            var content = _storageFactory.Read(subsetType.Name);
            if (content == null)
            {
                return null;
            }

            try
            {
                using (var reader = new StringReader(content))
                {
                    return _storageFactory.Parameters.XmlSubsetSerializerProvider.GetSerializer(subsetType).Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                _storageFactory.Parameters.Logger.LogSubsetIsCorrupted(content);
                return null;
            }
        }

        public void Save(Type subsetType, object subset)
        {
            using (var writer = new StringWriter())
            {
                _storageFactory.Parameters.XmlSubsetSerializerProvider.GetSerializer(subsetType).Serialize(writer, subset);
                _storageFactory.Write(subsetType.Name, writer.ToString());
            }
        }
    }
}

namespace Enterprise.Configuration.Loader
{
    using System.Collections.Generic;
    using Enterprise.Common.Aop;
    using Enterprise.Common.Logging;
    using Enterprise.Common.XmlSerialization;
    using Enterprise.Configuration.Cryptography;
    using Enterprise.Configuration.Storage;

    public enum ConfigurationLoggingAspect
    {
        None,
        LogCalls
    }

    public class StorageConfigurationParameters
    {
        public StorageConfigurationParameters(string configurationPath, IXmlSerializerProvider xmlSubsetSerializerProvider, Func<ICryptographyCodec> cryptographyCodecProvider, IComponentLogger logger)
        {
            ConfigurationPath = configurationPath;
            XmlSubsetSerializerProvider = xmlSubsetSerializerProvider;
            CryptographyCodecProvider = cryptographyCodecProvider;
            Logger = logger;
        }

        public string ConfigurationPath { get; }

        public IXmlSerializerProvider XmlSubsetSerializerProvider { get; }

        public Func<ICryptographyCodec> CryptographyCodecProvider { get; }

        public IComponentLogger Logger { get; }
    }

    /// <summary>
    /// Gives the subsets to use where no storage holds one.
    /// </summary>
    public interface ISubsetsProvider
    {
        object GetDefaultSubset(Type subsetType);
    }

    public class NoSubsetProvider : ISubsetsProvider
    {
        public object GetDefaultSubset(Type subsetType)
        {
            return null;
        }
    }

    public static class StorageConfiguration
    {
        public static ConfigurationLoggingAspect NoLoggingAspect
        {
            get { return ConfigurationLoggingAspect.None; }
        }

        public static Func<ICryptographyCodec> UserSpecificCodecProvider { get; } = () => new LocalMachineSpecificCryptographyCodec(DataProtectionScope.CurrentUser);

        public static IConfigurationManager Create(
            IComponentLogger logger,
            string configurationPath,
            IXmlSerializerProvider xmlSerializerProvider,
            Func<StorageConfigurationParameters, ISubsetStorageFactory[]> storageFactoriesCreator,
            ConfigurationLoggingAspect loggingAspect,
            Func<ICryptographyCodec> codecProvider,
            Func<IObjectCreator, ISubsetsProvider> defaultSubsetsProviderGetter)
        {
            var storageFactories = storageFactoriesCreator(new StorageConfigurationParameters(configurationPath, xmlSerializerProvider, codecProvider, logger));
            return new ConfigurationManager(storageFactories, defaultSubsetsProviderGetter, loggingAspect == ConfigurationLoggingAspect.LogCalls ? logger : null);
        }

        /// <summary>
        /// Loads a subset from the first storage that holds it, else the default subset, else a new one; saves
        /// into every storage. A subset is named by an interface and kept as the class that implements it.
        /// </summary>
        private sealed class ConfigurationManager : IConfigurationManager, IObjectCreator
        {
            private readonly ISubsetStorageFactory[] _storageFactories;
            private readonly ISubsetsProvider _defaultSubsetsProvider;
            private readonly IComponentLogger _callLogger;

            public ConfigurationManager(ISubsetStorageFactory[] storageFactories, Func<IObjectCreator, ISubsetsProvider> defaultSubsetsProviderGetter, IComponentLogger callLogger)
            {
                _storageFactories = storageFactories;
                _defaultSubsetsProvider = defaultSubsetsProviderGetter(this);
                _callLogger = callLogger;
            }

            public void Modify<TSubset>(Action<TSubset> modifier)
            {
                var subset = Load<TSubset>();
                modifier(subset);
                Save(subset);
            }

            public TSubset Load<TSubset>()
            {
                var subsetType = GetSubsetType(typeof(TSubset));
                _callLogger?.Write(EventSeverity.Trace, "Loading the configuration subset " + subsetType.Name);
                return (TSubset)(_storageFactories.Select(factory => factory.Load(subsetType)).FirstOrDefault(subset => subset != null)
                    ?? _defaultSubsetsProvider.GetDefaultSubset(subsetType)
                    ?? Activator.CreateInstance(subsetType));
            }

            public void Save<TSubset>(TSubset subset)
            {
                var subsetType = GetSubsetType(typeof(TSubset));
                _callLogger?.Write(EventSeverity.Trace, "Saving the configuration subset " + subsetType.Name);
                foreach (var factory in _storageFactories)
                {
                    factory.Save(subsetType, subset);
                }
            }

            private static Type GetSubsetType(Type requestedType)
            {
                return requestedType.IsInterface
                    ? requestedType.Assembly.GetTypes().Single(type => type.IsClass && !type.IsAbstract && requestedType.IsAssignableFrom(type))
                    : requestedType;
            }
        }
    }
}
