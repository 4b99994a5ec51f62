// Stand-in for Active Directory behind DirectoryEntryFactory: an in-memory directory, present only when the
// setting DIRECTORY_STANDIN_DOMAIN names a domain (e.g. DC=corp,DC=test). It holds the domain root, CN=Users
// with the current user, CN=Computers with this machine's computer object, and what the installer adds;
// entries have multi-valued properties, a SID and the access rules that SetAccess gives them, and changes
// take effect on CommitChanges. Not a directory server; see the README.
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace Enterprise.Common.ActiveDirectory
{
    using Enterprise.Common.Logging;

    internal static class DirectoryStandIn
    {
        public const string DomainSetting = "DIRECTORY_STANDIN_DOMAIN";

        private static readonly Dictionary<string, Dictionary<string, StoredEntry>> Domains =
            new Dictionary<string, Dictionary<string, StoredEntry>>(StringComparer.OrdinalIgnoreCase);

        private static int _nextRelativeId = 1100;

        public static string DomainPath
        {
            get
            {
                var domainPath = Environment.GetEnvironmentVariable(DomainSetting);
                return string.IsNullOrEmpty(domainPath) ? null : domainPath;
            }
        }

        /// <summary>
        /// The entries of the domain named by the setting, by distinguished name.
        /// </summary>
        public static Dictionary<string, StoredEntry> Entries
        {
            get
            {
                var domainPath = DomainPath;
                if (domainPath == null)
                {
                    throw new DirectoryServicesCOMException("The specified domain either does not exist or could not be contacted.");
                }

                lock (Domains)
                {
                    Dictionary<string, StoredEntry> entries;
                    if (!Domains.TryGetValue(domainPath, out entries))
                    {
                        Domains.Add(domainPath, entries = new Dictionary<string, StoredEntry>(StringComparer.OrdinalIgnoreCase));
                        foreach (var entry in new[]
                        {
                            CreateEntry(domainPath, "domainDNS"),
                            CreateEntry("CN=Users," + domainPath, "container"),
                            CreateEntry("CN=Computers," + domainPath, "container"),
                            CreateEntry($"CN={Environment.MachineName},CN=Computers,{domainPath}", "computer"),
                            CreateEntry($"CN={Environment.UserName},CN=Users,{domainPath}", "user"),
                        })
                        {
                            entries.Add(entry.DistinguishedName, entry);
                        }
                    }

                    return entries;
                }
            }
        }

        public static StoredEntry CreateEntry(string distinguishedName, string schemaClassName)
        {
            lock (Domains)
            {
                // Every entry, container or not and in any domain, gets a SID on one fixed domain
                // part with a relative id counted from 1100 across all domains; in Active
                // Directory each domain has its own SID and a container has none.
                return new StoredEntry(distinguishedName, schemaClassName, new SecurityIdentifier("S-1-5-21-1000-2000-3000-" + _nextRelativeId++));
            }
        }
    }

    internal sealed class StoredEntry
    {
        public StoredEntry(string distinguishedName, string schemaClassName, SecurityIdentifier sid)
        {
            DistinguishedName = distinguishedName;
            SchemaClassName = schemaClassName;
            Sid = sid;
        }

        public string DistinguishedName { get; }

        public string SchemaClassName { get; }

        public SecurityIdentifier Sid { get; }

        public Dictionary<string, List<AdPropertyValue>> Properties { get; set; } = new Dictionary<string, List<AdPropertyValue>>(StringComparer.OrdinalIgnoreCase);

        public List<DirectoryAccessRule> AccessRules { get; set; } = new List<DirectoryAccessRule>();
    }

    public sealed class DirectoryAccessRule
    {
        public DirectoryAccessRule(SecurityIdentifier sid, ActiveDirectoryAccess access, ActiveDirectorySecurityInheritance inheritance)
        {
            Sid = sid;
            Access = access;
            Inheritance = inheritance;
        }

        public SecurityIdentifier Sid { get; }

        public ActiveDirectoryAccess Access { get; }

        public ActiveDirectorySecurityInheritance Inheritance { get; }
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
            var distinguishedName = ldapPath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? ldapPath.Substring(7) : ldapPath;
            StoredEntry entry;
            var entries = DirectoryStandIn.Entries;
            lock (entries)
            {
                if (!entries.TryGetValue(distinguishedName, out entry))
                {
                    throw new DirectoryServicesCOMException("There is no such object on the server: " + distinguishedName);
                }
            }

            return new StandInDirectoryEntry(entry, false);
        }

        public IEnumerable<AdObjectInfo> GetGroupsFromAd(string groupName)
        {
            _logger.WriteInformation("Looking for the group " + groupName);
            var entries = DirectoryStandIn.Entries;
            lock (entries)
            {
                // The class must be spelled exactly group; Active Directory compares class names
                // ignoring case.
                return entries.Values
                    .Where(entry => entry.SchemaClassName == "group" && entry.Properties.TryGetValue("sAMAccountName", out var names) && names.Any(name => name.GetString().EqualsIgnoreCase(groupName)))
                    .Select(entry => new AdObjectInfo(entry.DistinguishedName))
                    .ToList();
            }
        }

        public AdObjectInfo GetCurrentComputerFromAd()
        {
            return new AdObjectInfo(CreateDirectoryEntry($"CN={Environment.MachineName},CN=Computers,{DirectoryStandIn.DomainPath}").GetDistinguishedName());
        }
    }

    /// <summary>
    /// An entry of the stand-in directory; its changes (and a new entry itself) are stored on CommitChanges.
    /// </summary>
    public sealed class StandInDirectoryEntry : IDirectoryEntry, IAdPropertyCollection, IDirectoryEntryChildren
    {
        private readonly StoredEntry _entry;
        private readonly Dictionary<string, List<AdPropertyValue>> _properties;
        private readonly List<DirectoryAccessRule> _accessRules;
        private bool _isNew;

        internal StandInDirectoryEntry(StoredEntry entry, bool isNew)
        {
            _entry = entry;
            _isNew = isNew;
            _properties = entry.Properties.ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.OrdinalIgnoreCase);
            _accessRules = entry.AccessRules.ToList();
        }

        public IAdPropertyCollection Properties
        {
            get { return this; }
        }

        public IDirectoryEntryChildren Children
        {
            get { return this; }
        }

        public IReadOnlyList<DirectoryAccessRule> AccessRules
        {
            get { return _entry.AccessRules; }
        }

        IAdProperty IAdPropertyCollection.this[string propertyName]
        {
            get
            {
                List<AdPropertyValue> values;
                if (!_properties.TryGetValue(propertyName, out values))
                {
                    _properties.Add(propertyName, values = new List<AdPropertyValue>());
                }

                return new AdProperty(values);
            }
        }

        IDirectoryEntry IDirectoryEntryChildren.Add(string name, string schemaClassName)
        {
            // The SID is drawn before CommitChanges, so an entry never committed or refused as a
            // duplicate still uses a relative id; Active Directory gives the SID only on creation.
            return new StandInDirectoryEntry(DirectoryStandIn.CreateEntry(name + "," + _entry.DistinguishedName, schemaClassName), true);
        }

        public void CommitChanges()
        {
            var entries = DirectoryStandIn.Entries;
            lock (entries)
            {
                if (_isNew)
                {
                    if (entries.ContainsKey(_entry.DistinguishedName))
                    {
                        throw new DirectoryServicesCOMException("The object already exists: " + _entry.DistinguishedName);
                    }

                    entries.Add(_entry.DistinguishedName, _entry);
                    _isNew = false;
                }

                // This copy's whole property set and rule list replace the stored ones, so changes
                // committed meanwhile through another object for the same entry are lost; a
                // DirectoryEntry sends only the attributes it changed.
                _entry.Properties = _properties.ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.OrdinalIgnoreCase);
                _entry.AccessRules = _accessRules.ToList();
            }
        }

        public SecurityIdentifier GetSecurityIdentifier()
        {
            return _entry.Sid;
        }

        public string GetDistinguishedName()
        {
            return _entry.DistinguishedName;
        }

        public void SetAccess(SecurityIdentifier sid, ActiveDirectoryAccess access, ActiveDirectorySecurityInheritance inheritance)
        {
            _accessRules.Add(new DirectoryAccessRule(sid, access, inheritance));
        }

        /// <summary>
        /// An in-memory entry holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private sealed class AdProperty : IAdProperty
        {
            private readonly List<AdPropertyValue> _values;

            public AdProperty(List<AdPropertyValue> values)
            {
                _values = values;
            }

            public AdPropertyValue Value
            {
                set
                {
                    _values.Clear();
                    _values.Add(value);
                }
            }

            public IEnumerable<AdPropertyValue> Values
            {
                get { return _values; }
            }

            public void Add(AdPropertyValue value)
            {
                _values.Add(value);
            }
        }
    }
}
