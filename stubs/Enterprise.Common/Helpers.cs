// Replacement of the maker's framework (Enterprise.Common.Collections, .ManagedExtensions, .Helpers,
// .RegistryTools, .Network): collection, registry and server-name helpers. See the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Enterprise.Common.Collections
{
    public static class EnumerableExtensions
    {
        public static string JoinToString<T>(this IEnumerable<T> values, string separator)
        {
            return string.Join(separator, values);
        }
    }
}

namespace Enterprise.Common.ManagedExtensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var value in values)
            {
                action(value);
            }
        }
    }
}

namespace Enterprise.Common.Helpers
{
    public static class RegistryHelper
    {
        /// <summary>
        /// The 32-bit view of HKEY_LOCAL_MACHINE, whatever the bitness of the process.
        /// </summary>
        public static RegistryKey LocalMachine32
        {
            get { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32); }
        }

        public static RegistryKey OpenOrCreateSubKey(RegistryKey rootKey, string keyPath, bool isWritable)
        {
            return rootKey.OpenSubKey(keyPath, isWritable)
                ?? rootKey.CreateSubKey(keyPath, isWritable ? RegistryKeyPermissionCheck.ReadWriteSubTree : RegistryKeyPermissionCheck.ReadSubTree);
        }
    }
}

namespace Enterprise.Common.RegistryTools
{
    using Enterprise.Common.XmlSerialization;

    /// <summary>
    /// One key of a saved tree, with its values; the path is relative to the saved key.
    /// </summary>
    public class RegistryKeyEntry
    {
        public string Path { get; set; }

        public List<RegistryValueEntry> Values { get; set; } = new List<RegistryValueEntry>();
    }

    public class RegistryValueEntry
    {
        public string Name { get; set; }

        public RegistryValueKind Kind { get; set; }

        public string[] Data { get; set; }
    }

    /// <summary>
    /// Saves a key tree with its values to a string, and puts the tree back as it was.
    /// </summary>
    public class RegistrySerializer
    {
        private readonly IXmlSerializerProvider _xmlSerializerProvider;

        public RegistrySerializer(IXmlSerializerProvider xmlSerializerProvider)
        {
            _xmlSerializerProvider = xmlSerializerProvider;
        }

        /// <summary>
        /// A missing key saves as an empty tree.
        /// </summary>
        public string SerializeRegistry(string keyPath, RegistryKey rootKey)
        {
            var entries = new List<RegistryKeyEntry>();
            using (var key = rootKey.OpenSubKey(keyPath))
            {
                if (key != null)
                {
                    AddEntries(key, string.Empty, entries);
                }
            }

            return _xmlSerializerProvider.Serialize(entries);
        }

        /// <summary>
        /// Replaces the tree at <paramref name="keyPath"/> with the saved one; an empty saved tree leaves no key.
        /// </summary>
        public void RestoreRegistry(string keyPath, string serializedEntries, RegistryKey rootKey)
        {
            var entries = _xmlSerializerProvider.Deserialize<List<RegistryKeyEntry>>(serializedEntries);
            if (rootKey.OpenSubKey(keyPath) != null)
            {
                rootKey.DeleteSubKeyTree(keyPath);
            }

            foreach (var entry in entries)
            {
                using (var key = rootKey.CreateSubKey(RegistryPathExtensions.CombineRegistryPaths(keyPath, entry.Path)))
                {
                    foreach (var value in entry.Values)
                    {
                        key.SetValue(value.Name, FromData(value), value.Kind);
                    }
                }
            }
        }

        private static void AddEntries(RegistryKey key, string path, List<RegistryKeyEntry> entries)
        {
            entries.Add(new RegistryKeyEntry
            {
                Path = path,
                Values = key.GetValueNames().Select(name => ToEntry(key, name)).ToList()
            });

            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(subKeyName))
                {
                    AddEntries(subKey, RegistryPathExtensions.CombineRegistryPaths(path, subKeyName), entries);
                }
            }
        }

        private static RegistryValueEntry ToEntry(RegistryKey key, string name)
        {
            var kind = key.GetValueKind(name);
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            string[] data;
            switch (kind)
            {
                case RegistryValueKind.MultiString:
                    data = (string[])value;
                    break;
                case RegistryValueKind.Binary:
                    data = new[] { Convert.ToBase64String((byte[])value) };
                    break;
                default:
                    data = new[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
                    break;
            }

            return new RegistryValueEntry { Name = name, Kind = kind, Data = data };
        }

        private static object FromData(RegistryValueEntry value)
        {
            switch (value.Kind)
            {
                case RegistryValueKind.MultiString:
                    return value.Data;
                case RegistryValueKind.Binary:
                    return Convert.FromBase64String(value.Data[0]);
                case RegistryValueKind.DWord:
                    return int.Parse(value.Data[0], CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord:
                    return long.Parse(value.Data[0], CultureInfo.InvariantCulture);
                default:
                    return value.Data[0];
            }
        }
    }

    public static class RegistryPathExtensions
    {
        /// <summary>
        /// Joins two paths with one backslash; an empty part is left out.
        /// </summary>
        public static string CombineRegistryPaths(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
            {
                return path2;
            }

            return string.IsNullOrEmpty(path2) ? path1 : path1.TrimEnd('\\') + "\\" + path2.TrimStart('\\');
        }
    }
}

namespace Enterprise.Common.Network
{
    public static class ServerNameExtensions
    {
        private static readonly string[] LocalServerNameAliases = { ".", "(local)", "localhost" };

        /// <summary>
        /// Takes the host out of a SQL Server name such as "tcp:host\instance,port".
        /// </summary>
        public static bool TryGetServerNameFromSqlServerName(this string sqlServerName, out string serverName)
        {
            serverName = sqlServerName.Trim();
            if (serverName.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            {
                serverName = serverName.Substring(4);
            }

            serverName = serverName.Split('\\', ',')[0].Trim();
            return serverName.Length > 0;
        }

        public static bool IsLocalServerNameAlias(this string serverName)
        {
            return LocalServerNameAliases.Contains(serverName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
