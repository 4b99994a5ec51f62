/*
 * Opens SQL Server connections with integrated security, optionally under impersonation, and runs
 * the installer's database checks and setup over them. Each public operation opens its own
 * connection, wraps it in a DatabaseExecuter and switches databases in a fixed order before
 * querying. The check methods report failure through out parameters carrying localized messages
 * rather than by throwing. GetSqlServers and SqlServerInfo turn the network enumeration of servers
 * into a sorted, version-filtered list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Collections;
using Enterprise.Common.DatabaseAccess;
using Enterprise.Common.ExtensionAlgorithms;
using Enterprise.Common.Helpers.Win32;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using System.Data.Sql;
using System.Data;
using Enterprise.Common.Aop;

namespace Enterprise.Installation.CustomActions
{
    public static class SqlHelper
    {
        private const int ConnectionTimeOut = 30;
        private const int MinimumSqlServerVersion = 10; //SQL Server 2008

        /// <summary>
        /// Compared case-insensitively after surrounding whitespace and brackets are stripped;
        /// CheckConnectionInternal rejects any of these as a target database.
        /// </summary>
        private static readonly string[] SystemDatabaseNames = { "master", "msdb", "model", "tempdb", "resource", "distribution" };

        public static SqlConnection CreateSqlConnection(string serverName, string additionalConnectionParameters,
                                                        Credentials credential, IResourceProvider resourceProvider, string failoverPartner = "", string databaseName = "")
        {
            // The connection is opened inside the impersonation call, so the login uses the
            // impersonated identity when one applies; the caller owns the open connection and must
            // dispose it.
            return Impersonator.ExecuteWithImpersonationIfNeeded(() => CreateSqlConnection(serverName, additionalConnectionParameters, failoverPartner, databaseName),
                                                                 credential, resourceProvider);
        }

        public static void CreateSqlDatabase(
            [NotEmpty] string databaseName, [NotEmpty] string serverName, string additionalConnectionParameters,
            Credentials credential, IResourceProvider resourceProvider,
            Action<IDatabaseExecuter> grantRequiredPermissions,
            Action<IDatabaseExecuter> databaseSetuper,
            string[] additionalFileGroupNames,
            IComponentLogger logger)
        {
            // Exceptions from any step propagate to the caller.
            var connection = CreateSqlConnection(serverName, additionalConnectionParameters, credential, resourceProvider);
            using (var executer = new DatabaseExecuter(connection, logger: logger))
            {
                // Order matters: the database must exist before ChangeDatabase, and
                // grantRequiredPermissions runs after databaseSetuper so it sees whatever the
                // setup created.
                executer.EnsureDatabaseExists(databaseName, additionalFileGroupNames);
                executer.ChangeDatabase(databaseName);

                databaseSetuper(executer);

                grantRequiredPermissions(executer);
            }
        }

        public static string GetLocalSystemAccountFromThePointOfViewOfSqlServer(
            [NotEmpty] string serverName,
            string additionalConnectionParameters,
            Credentials credential,
            IResourceProvider resourceProvider,
            IComponentLogger logger)
        {
            var connection = CreateSqlConnection(serverName, additionalConnectionParameters, credential, resourceProvider);
            using (var executer = new DatabaseExecuter(connection, logger: logger))
            {
                // Queries the login name for a fixed SID literal; an empty or null result is
                // turned into an InvalidOperationException that quotes the command text.
                const string commandText = "select suser_sname(0x010100000000000512000000)";
                var result = executer.ExecuteScalar<string>(commandText);

                Guard.CheckFalse<InvalidOperationException>(
                    string.IsNullOrEmpty(result),
                    () => new InvalidOperationException(commandText + " returned null or empty string."));

                return result;
            }
        }

        public static bool CheckConnection(string sqlServerName, [NotEmpty]string databaseName, string additionalConnectionParameters, Credentials credential, IResourceProvider resourceProvider, IComponentLogger logger, out string errorMessage, out string fullErrorInfo, Func<IDatabaseExecuter, string> performAdditionalChecks, string failoverPartner)
        {
            try
            {
                using (var executer = new DatabaseExecuter(CreateSqlConnection(sqlServerName, additionalConnectionParameters, credential, resourceProvider, failoverPartner, databaseName), logger: logger))
                {
                    // Both outputs start with the same internal check message; additional checks
                    // run only when that message is empty.
                    errorMessage = fullErrorInfo = CheckConnectionInternal(executer, sqlServerName, databaseName, resourceProvider);

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        // Only errorMessage takes the additional checks' result, so fullErrorInfo
                        // stays empty on this path.
                        errorMessage = performAdditionalChecks(executer);
                    }

                    // Success means both the internal check and the additional checks returned
                    // null or empty strings.
                    return string.IsNullOrEmpty(errorMessage);
                }
            }
            catch (Exception exception)
            {
                // Any exception, including connection failures, becomes a false result: the short
                // message goes to errorMessage and the full exception text goes to fullErrorInfo.
                errorMessage = exception.Message;
                fullErrorInfo = exception.ToString();
                return false;
            }
        }

        public static bool TryGetSqlServerLoginForAccount([NotEmpty] string serverName, string additionalConnectionParameters, IResourceProvider resourceProvider, Credentials credential, out string samCompatibleAccountName, out string errorMessage)
        {
            try
            {
                using (var connection = CreateSqlConnection(serverName, additionalConnectionParameters, credential, resourceProvider))
                {
                    // Returns the login the connection ran as, falling back to the empty-string
                    // factory when the scalar has no value.
                    samCompatibleAccountName = connection.DefaultableExecuteScalar("select system_user", () => string.Empty);
                    errorMessage = string.Empty;
                    return true;
                }
            }
            catch (SqlException exception)
            {
                samCompatibleAccountName = string.Empty;
                errorMessage = GetCheckSqlPermissionsErrorMessage(resourceProvider, exception);
                return false;
            }
        }

        public static bool CheckAccountSqlPermissions([NotEmpty] string databaseName, [NotEmpty] string serverName, string additionalConnectionParameters, IResourceProvider resourceProvider, Credentials credential, IComponentLogger logger, out string errorMessage, string failoverPartner = "")
        {
            try
            {
                using (var executer = new DatabaseExecuter(CreateSqlConnection(serverName, additionalConnectionParameters, credential, resourceProvider, failoverPartner, databaseName), logger: logger))
                {
                    // When the database does not exist yet, nothing is checked and the method
                    // returns true with an empty message.
                    if (executer.DatabaseExists(databaseName))
                    {
                        executer.ChangeDatabase(databaseName);

                        // ToList forces the lazy permission checks to run while the connection is
                        // still open.
                        var missingPermissions = GetMissingPermissions(executer).ToList();
                        if (missingPermissions.Any())
                        {
                            // For example, missing create table and control dbo schema produce
                            // "\nCREATE TABLE\nCONTROL DBO SCHEMA" after upper-casing, and the
                            // database name is passed as the object.
                            var missingPermissionsString = missingPermissions.JoinToString(Environment.NewLine);

                            errorMessage = GetAccountShouldHaveSpecifiedPermissionForObjectString(
                                resourceProvider, Environment.NewLine + missingPermissionsString, databaseName);

                            return false;
                        }
                    }
                }
            }
            catch (SqlException exception)
            {
                errorMessage = GetCheckSqlPermissionsErrorMessage(resourceProvider, exception);
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        public static IList<SqlServerInfo> GetSqlServers()
        {
            var dataTable = SqlDataSourceEnumerator.Instance.GetDataSources();

            // Version 10.50.x gives Major 10 and is kept, 9.00.x is dropped, and an empty version
            // (0.0) is kept because its version is unknown.
            var list = dataTable.Rows
                .Cast<DataRow>()
                .Select(dataRow => new SqlServerInfo(dataRow))
                .Where(info => info.Version.Major >= MinimumSqlServerVersion || info.Version.Major == 0)
                .ToList();
            // Ordinal, case-sensitive sort by server name; List.Sort is not stable, so instances
            // of the same server have no guaranteed order.
            list.Sort((info1, info2) => string.CompareOrdinal(info1.ServerName, info2.ServerName));
            return list;
        }

        public static string GetAccountShouldHaveSpecifiedPermissionForObjectString(IResourceProvider resourceProvider, string permissionName, string forObject)
        {
            var upperPermissionName = permissionName.ToUpperInvariant();
            return resourceProvider.GetString_Installation_AccountShouldHaveSpecifiedPermissionForObject(forObject, upperPermissionName);
        }

        /// <summary>
        /// Returns an empty string on success, otherwise a localized reason; the checks run in
        /// order and the first failure wins.
        /// </summary>
        private static string CheckConnectionInternal(IDatabaseExecuter executer, string sqlServerName, string databaseName, IResourceProvider resourceProvider)
        {
            if (!SqlServerVersionIsSupported(executer))
            {
                return resourceProvider.GetString_Installer_InvalidSqlServerVersion();
            }
            if (IsSystemDatabaseName(databaseName))
            {
                return resourceProvider.GetString_Installer_CannotUseSystemDatabase(databaseName);
            }

            // Existence is checked from master, because the target database may not exist or may
            // not be reachable.
            executer.ChangeDatabase("master");

            if (!executer.DatabaseExists(databaseName))
            {
                if (CheckCreateDatabasePermission(executer))
                {
                    return string.Empty;
                }

                // A missing database passes only if the login may create it on the server.
                return GetAccountShouldHaveSpecifiedPermissionForObjectString(resourceProvider, "create database", sqlServerName);
            }

            // Switching into an existing database the login cannot open throws, and
            // CheckConnection catches that.
            executer.ChangeDatabase(databaseName);

            return string.Empty;
        }

        private static SqlConnection CreateSqlConnection(string serverName, string additionalConnectionParameters, string failoverPartner = "", string databaseName = "")
        {
            // The databaseName argument is used only with a non-blank failover partner, where it
            // becomes the Initial Catalog. For example, srv, failover srv2 and Db give "Data
            // Source='srv'; Integrated Security='SSPI'; Connect Timeout=30;Initial
            // Catalog=Db;Failover Partner=srv2;". additionalConnectionParameters is appended
            // verbatim after the last semicolon.
            var connection = new SqlConnection(
                $@"Data Source='{serverName}'; Integrated Security='SSPI'; Connect Timeout={ConnectionTimeOut};" +
                (failoverPartner.IsNotBlank() ? "Initial Catalog=" + databaseName + ";" + "Failover Partner=" + failoverPartner + ";" : string.Empty) +
                additionalConnectionParameters);

            if (connection.State == ConnectionState.Closed)
            {
                connection.Open();
            }

            return connection;
        }

        private static string GetCheckSqlPermissionsErrorMessage(IResourceProvider resourceProvider, SqlException sqlException)
        {
            var result = $"{resourceProvider.GetString_Installer_CheckSqlPermissionErrorMessage()}{Environment.NewLine}";
            result += sqlException.Message;

            return result;
        }

        private static bool SqlServerVersionIsSupported(IDatabaseExecuter executer)
        {
            var serverVersionString = executer.ServerVersion;
            if (serverVersionString == null)
            {
                return false;
            }

            // The Version constructor throws on text it cannot parse; for example "9.00.1399"
            // parses to Major 9 and is rejected as below the minimum.
            var serverVersion = new Version(serverVersionString);
            return serverVersion.Major >= MinimumSqlServerVersion;
        }

        private static bool IsSystemDatabaseName(string databaseName)
        {
            // For example, " [MSDB] " becomes "MSDB", which matches "msdb".
            databaseName = databaseName.Trim().TrimStart('[').TrimEnd(']');
            return SystemDatabaseNames.Any(item => item.EqualsIgnoreCase(databaseName));
        }

        /// <summary>
        /// Lazy iterator: each check runs only when enumeration reaches it, and the names come out
        /// in a fixed order.
        /// </summary>
        private static IEnumerable<string> GetMissingPermissions(IDatabaseExecuter executer)
        {
            if (!CheckPermissionToCreateTables(executer))
            {
                yield return "create table";
            }

            if (!CheckPermissionToControlSchemaDbo(executer))
            {
                yield return "control dbo schema";
            }

            if (!CheckPermissionToCreateXmlSchemaCollections(executer))
            {
                yield return "create xml schema collection";
            }
        }

        private static string QuoteDatabaseName(string databaseName)
        {
            // Wraps the name in double quotes, e.g. Db becomes "Db".
            return "\"" + databaseName + "\"";
        }

        private static bool CheckPermissionToCreateXmlSchemaCollections(IDatabaseExecuter executer)
        {
            // executer.Database is the current database, which CheckAccountSqlPermissions has
            // already switched to the target.
            return executer.CheckPermission("create xml schema collection", "database", QuoteDatabaseName(executer.Database));
        }

        private static bool CheckPermissionToControlSchemaDbo(IDatabaseExecuter executer)
        {
            return executer.CheckPermission("control", "schema", "dbo");
        }

        private static bool CheckPermissionToCreateTables(IDatabaseExecuter executer)
        {
            return executer.CheckPermission("create table", "database", QuoteDatabaseName(executer.Database));
        }

        private static bool CheckCreateDatabasePermission(IDatabaseExecuter executer)
        {
            // Runs while master is current, as set by CheckConnectionInternal.
            return executer.CheckPermission("create database", "database");
        }
    }
}
