/*
 * Collects the services a custom action relies on: the installer session, localized and invariant
 * resource providers, XML serialization, cryptography, logging, user interaction, progress
 * reporting and Active Directory access. CreateConfigurationManager is the only member that takes
 * an argument; it builds a configuration manager for a given installation directory.
 */
using Common.Configuration;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Logging;
using Enterprise.Common.XmlSerialization;
using Enterprise.Configuration;
using Enterprise.Configuration.Cryptography;
using Enterprise.Installation.CustomActions.Actions;
using Enterprise.Common.Localizing;
using Microsoft.Deployment.WindowsInstaller;
using ILogger = Enterprise.Common.Logging.ILogger;

namespace Enterprise.Installation.CustomActions
{
    public interface IInstallerEnvironment
    {
        ISubsetContainersManager SubsetContainerManager { get; }

        IInstallerSession Session { get; }
        
        IResourceProvider ResourceProvider { get; }

        IResourceProvider InvariantResourceProvider { get; }

        IResourceProviderFactory ResourceProviderFactory { get; }

        IXmlSerializerProvider XmlSerializerProvider { get; }

        ICryptographyCodec CryptographyCodec { get; }

        IConfigurationManager CreateConfigurationManager(string installationDirectory);

        IUserInteractionPerformer UserInteractionPerformer { get; }

        IInstallationProgressConsumer InstallationProgressConsumer { get; }

        IInstallerSessionLogger Logger { get;  }

        IVerboseLogger VerboseLogger { get; }

        /// <summary>
        /// The group step uses this to test directory availability and to get the current domain
        /// path for new groups.
        /// </summary>
        IActiveDirectoryPartitionResolver ActiveDirectoryPartitionResolver { get; }

        /// <summary>
        /// Used to look up groups and the current computer and to open directory entries by LDAP
        /// path.
        /// </summary>
        IDirectoryEntryFactory DirectoryEntryFactory { get; }
    }
}
