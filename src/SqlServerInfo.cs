/*
 * Describes one SQL Server instance from a row of the data-source enumeration table, turning its
 * version text into a Version.
 */
using System;
using System.Data;

namespace Enterprise.Installation.CustomActions
{
    public sealed class SqlServerInfo
    {
        public SqlServerInfo(DataRow row)
        {
            ServerName = row["ServerName"].ToString();
            InstanceName = row["InstanceName"].ToString();

            var sqlServerVersion = row["Version"].ToString();
            // An empty or DBNull version column yields 0.0, which GetSqlServers keeps; text that
            // is not a valid version makes the constructor throw.
            Version = string.IsNullOrEmpty(sqlServerVersion) ? new Version() : new Version(sqlServerVersion);
        }

        public string ServerName { get; private set; }
        public string InstanceName { get; private set; }
        public Version Version { get; private set; }

        public override string ToString()
        {
            // With an empty instance name the result ends in a backslash, e.g. "srv\".
            return ServerName + "\\" + InstanceName;
        }
    }
}
