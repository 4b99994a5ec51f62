// Stand-in for Active Directory behind DirectoryEntryFactory: present only when the setting
// DIRECTORY_STANDIN_DOMAIN names a domain (e.g. DC=corp,DC=test). Not a directory server; see the README.
using System;
using System.Collections.Generic;

namespace Enterprise.Common.ActiveDirectory
{
    using Enterprise.Common.Logging;

    internal static class DirectoryStandIn
    {
        public const string DomainSetting = "DIRECTORY_STANDIN_DOMAIN";

        public static string DomainPath
        {
            get
            {
                var domainPath = Environment.GetEnvironmentVariable(DomainSetting);
                return string.IsNullOrEmpty(domainPath) ? null : domainPath;
            }
        }
    }

    public class DirectoryEntryFactory : IDirectoryEntryFactory
    {
        private readonly IComponentLogger _logger;

        public DirectoryEntryFactory(IComponentLogger logger, bool flag1, bool flag2)
        {
            _logger = logger;
        }

        public IDirectoryEntry CreateDirectoryEntry(string ldapPath)
        {
            throw new NotSupportedException("The Active Directory stand-in is not written yet.");
        }

        public IEnumerable<AdObjectInfo> GetGroupsFromAd(string groupName)
        {
            throw new NotSupportedException("The Active Directory stand-in is not written yet.");
        }

        public AdObjectInfo GetCurrentComputerFromAd()
        {
            throw new NotSupportedException("The Active Directory stand-in is not written yet.");
        }
    }
}
