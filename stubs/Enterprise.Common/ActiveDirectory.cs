// Replacement of the maker's framework (Enterprise.Common.ActiveDirectory): the directory types that the custom
// actions use. The directory behind them is a stand-in (DirectoryStandIn.cs); see the README.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace Enterprise.Common.ActiveDirectory
{
    using Enterprise.Common.Logging;

    public enum ActiveDirectoryAccess
    {
        Write
    }

    /// <summary>
    /// One value of a directory property.
    /// </summary>
    public class AdPropertyValue
    {
        private readonly object _value;

        public AdPropertyValue(int value)
        {
            _value = value;
        }

        public AdPropertyValue(string value)
        {
            _value = value;
        }

        public string GetString()
        {
            return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public interface IAdProperty
    {
        AdPropertyValue Value { set; }

        IEnumerable<AdPropertyValue> Values { get; }

        void Add(AdPropertyValue value);
    }

    public interface IAdPropertyCollection
    {
        IAdProperty this[string propertyName] { get; }
    }

    public interface IDirectoryEntryChildren
    {
        IDirectoryEntry Add(string name, string schemaClassName);
    }

    public interface IDirectoryEntry : IDisposable
    {
        IAdPropertyCollection Properties { get; }

        IDirectoryEntryChildren Children { get; }

        void CommitChanges();

        SecurityIdentifier GetSecurityIdentifier();

        string GetDistinguishedName();

        void SetAccess(SecurityIdentifier sid, ActiveDirectoryAccess access, ActiveDirectorySecurityInheritance inheritance);
    }

    public class AdObjectInfo
    {
        public AdObjectInfo(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
    }

    public interface IDirectoryEntryFactory
    {
        IDirectoryEntry CreateDirectoryEntry(string ldapPath);

        IEnumerable<AdObjectInfo> GetGroupsFromAd(string groupName);

        AdObjectInfo GetCurrentComputerFromAd();
    }

    public interface IActiveDirectoryPartitionResolver
    {
        string CurrentDomainPath { get; }

        bool IsActiveDirectoryAvailable { get; }
    }

    /// <summary>
    /// Finds the domain of this machine; the directory is available when there is one.
    /// </summary>
    public class ActiveDirectoryPartitionResolver : IActiveDirectoryPartitionResolver
    {
        private readonly IDirectoryEntryFactory _directoryEntryFactory;
        private readonly IComponentLogger _logger;

        public ActiveDirectoryPartitionResolver(IDirectoryEntryFactory directoryEntryFactory, IComponentLogger logger)
        {
            _directoryEntryFactory = directoryEntryFactory;
            _logger = logger;
        }

        public string CurrentDomainPath
        {
            get
            {
                using (var domain = _directoryEntryFactory.CreateDirectoryEntry(DirectoryStandIn.DomainPath ?? string.Empty))
                {
                    return domain.GetDistinguishedName();
                }
            }
        }

        public bool IsActiveDirectoryAvailable
        {
            get
            {
                var isAvailable = DirectoryStandIn.DomainPath != null;
                _logger.WriteInformation("Active Directory is " + (isAvailable ? "available." : "not available."));
                return isAvailable;
            }
        }
    }

    public static class ActiveDirectoryGroupHelper
    {
        public static bool IsGroupExist(IDirectoryEntryFactory directoryEntryFactory, string groupName)
        {
            return directoryEntryFactory.GetGroupsFromAd(groupName).Any();
        }
    }

    /// <summary>
    /// The account lacks the rights for a directory change.
    /// </summary>
    public class ActiveDirectoryPermissionsException : Exception
    {
        public ActiveDirectoryPermissionsException(string message)
            : base(message)
        {
        }
    }

    public static class LdapPathExtensions
    {
        public static string ToLdapPath(this string distinguishedName)
        {
            return "LDAP://" + distinguishedName;
        }
    }
}
