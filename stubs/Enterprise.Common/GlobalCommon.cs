// Replacement of the maker's framework: the global-namespace Common.* types that the installer environment
// creates. See the README.
namespace Common.Configuration
{
    /// <summary>
    /// Manages the containers that hold large configuration lists.
    /// </summary>
    public interface ISubsetContainersManager
    {
    }
}

namespace Common.Configuration.BigListStorage
{
    using Enterprise.Common.ActiveDirectory;
    using Enterprise.Common.Logging;

    /// <summary>
    /// Keeps the large configuration lists in Active Directory containers.
    /// </summary>
    public class ActiveDirectorySubsetContainersManager : global::Common.Configuration.ISubsetContainersManager
    {
        private readonly IDirectoryEntryFactory _directoryEntryFactory;
        private readonly IComponentLogger _logger;

        public ActiveDirectorySubsetContainersManager(IDirectoryEntryFactory directoryEntryFactory, IComponentLogger logger)
        {
            _directoryEntryFactory = directoryEntryFactory;
            _logger = logger;
        }
    }
}

namespace Common.ActiveDirectoryConfigurationStorage
{
    using Enterprise.Common.ActiveDirectory;
    using Enterprise.Common.Localizing;

    /// <summary>
    /// Gives the directory paths at which the product keeps its configuration.
    /// </summary>
    public interface IWellKnownActiveDirectoryPathsProvider
    {
    }

    public class WellKnownActiveDirectoryPathsProvider : IWellKnownActiveDirectoryPathsProvider
    {
        private readonly IResourceProvider _resourceProvider;
        private readonly IActiveDirectoryPartitionResolver _partitionResolver;

        public WellKnownActiveDirectoryPathsProvider(IResourceProvider resourceProvider, IActiveDirectoryPartitionResolver partitionResolver)
        {
            _resourceProvider = resourceProvider;
            _partitionResolver = partitionResolver;
        }
    }
}
