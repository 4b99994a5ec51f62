// Replacement of the maker's framework (Enterprise.Common.DatabaseAccess): T-SQL over System.Data.SqlClient,
// with values passed as parameters. See the README.
using System;
using System.Data.SqlClient;

namespace Enterprise.Common.DatabaseAccess
{
    using Enterprise.Common.Logging;

    public interface IDatabaseExecuter
    {
        string ServerVersion { get; }

        string Database { get; }

        void ChangeDatabase(string databaseName);

        bool CheckPermission(string permission, string securableClass, string securable = null);

        T ExecuteScalar<T>(string commandText, params SqlParameter[] parameters);

        void ExecuteNonQuery(string commandText, params SqlParameter[] parameters);
    }

    public class DatabaseExecuter : IDatabaseExecuter, IDisposable
    {
        private readonly SqlConnection _connection;
        private readonly IComponentLogger _logger;

        public DatabaseExecuter(SqlConnection connection, IComponentLogger logger)
        {
            _connection = connection;
            _logger = logger;
        }

        public string ServerVersion
        {
            get { return _connection.ServerVersion; }
        }

        public string Database
        {
            get { return _connection.Database; }
        }

        public void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        /// <summary>
        /// Returns the first column of the first row, or default(T) where there is none or it is NULL.
        /// </summary>
        public T ExecuteScalar<T>(string commandText, params SqlParameter[] parameters)
        {
            using (var command = CreateCommand(commandText, parameters))
            {
                var result = command.ExecuteScalar();
                return result == null || result is DBNull ? default(T) : (T)Convert.ChangeType(result, typeof(T));
            }
        }

        public void ExecuteNonQuery(string commandText, params SqlParameter[] parameters)
        {
            using (var command = CreateCommand(commandText, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Asks the server whether the login holds the permission on the securable (the current database when
        /// none is named).
        /// </summary>
        public bool CheckPermission(string permission, string securableClass, string securable = null)
        {
            return ExecuteScalar<int>(
                "select has_perms_by_name(@securable, @securableClass, @permission)",
                new SqlParameter("@securable", (object)securable ?? DBNull.Value),
                new SqlParameter("@securableClass", securableClass),
                new SqlParameter("@permission", permission)) == 1;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private SqlCommand CreateCommand(string commandText, SqlParameter[] parameters)
        {
            _logger.Write(EventSeverity.Trace, "SQL: " + commandText);
            var command = new SqlCommand(commandText, _connection);
            command.Parameters.AddRange(parameters);
            return command;
        }
    }

    public static class SqlServerDatabaseUtilities
    {
        public static bool DatabaseExists(this IDatabaseExecuter executer, string databaseName)
        {
            return executer.ExecuteScalar<int>("select count(*) from sys.databases where name = @name", new SqlParameter("@name", databaseName)) > 0;
        }

        /// <summary>
        /// Creates the database, with a file group for each additional name, unless it exists.
        /// </summary>
        public static void EnsureDatabaseExists(this IDatabaseExecuter executer, string databaseName, string[] additionalFileGroupNames)
        {
            if (executer.DatabaseExists(databaseName))
            {
                return;
            }

            executer.ExecuteNonQuery("create database " + QuoteName(databaseName));
            foreach (var fileGroupName in additionalFileGroupNames)
            {
                executer.ExecuteNonQuery($"alter database {QuoteName(databaseName)} add filegroup {QuoteName(fileGroupName)}");
            }
        }

        public static bool IsDatabaseEmpty(this IDatabaseExecuter executer)
        {
            return executer.ExecuteScalar<int>("select count(*) from sys.tables") == 0;
        }

        public static bool TableExists(this IDatabaseExecuter executer, string tableName)
        {
            return executer.ExecuteScalar<int>("select count(*) from sys.tables where name = @name", new SqlParameter("@name", tableName)) > 0;
        }

        /// <summary>
        /// Gives the login a user in the current database (creating the Windows login if the server has none)
        /// with the permissions every product needs: read, write and execute.
        /// </summary>
        public static void CreateUserAndGrantHimCommonProductPermissions(this IDatabaseExecuter executer, string samCompatibleAccountName)
        {
            var name = new SqlParameter("@name", samCompatibleAccountName);
            if (executer.ExecuteScalar<int>("select count(*) from sys.server_principals where name = @name", name) == 0)
            {
                executer.ExecuteNonQuery($"create login {QuoteName(samCompatibleAccountName)} from windows");
            }

            if (executer.ExecuteScalar<int>("select count(*) from sys.database_principals where name = @name", new SqlParameter("@name", samCompatibleAccountName)) == 0)
            {
                executer.ExecuteNonQuery($"create user {QuoteName(samCompatibleAccountName)} for login {QuoteName(samCompatibleAccountName)}");
            }

            executer.ExecuteNonQuery($"grant select, insert, update, delete, execute to {QuoteName(samCompatibleAccountName)}");
        }

        /// <summary>
        /// Quotes an identifier as QUOTENAME does; identifiers cannot be passed as parameters.
        /// </summary>
        private static string QuoteName(string identifier)
        {
            // Unlike QUOTENAME, which gives NULL for input over 128 characters, this quotes an
            // identifier of any length.
            return "[" + identifier.Replace("]", "]]") + "]";
        }
    }

    public class ConnectionParameters
    {
        public ConnectionParameters(string sqlServer, string databaseName, string additionalConnectionParameters)
        {
            SqlServer = sqlServer;
            DatabaseName = databaseName;
            AdditionalConnectionParameters = additionalConnectionParameters;
        }

        public string SqlServer { get; }

        public string DatabaseName { get; }

        public string AdditionalConnectionParameters { get; }
    }
}

namespace Enterprise.Common.ExtensionAlgorithms
{
    public static class SqlConnectionExtensions
    {
        public static T DefaultableExecuteScalar<T>(this SqlConnection connection, string commandText, Func<T> defaultValueFactory)
        {
            using (var command = new SqlCommand(commandText, connection))
            {
                var result = command.ExecuteScalar();
                return result == null || result is DBNull ? defaultValueFactory() : (T)result;
            }
        }
    }
}
