// Stand-in for SQL Server: the in-memory catalogue of logins, databases (with file groups, tables, users and
// grants) and the T-SQL statements that the installer sends. Not SQL Server; see the README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class SqlError : Exception
    {
        public SqlError(int number, byte errorClass, string message)
            : base(message)
        {
            Number = number;
            Class = errorClass;
        }

        public int Number { get; }

        public byte Class { get; }
    }

    public sealed class Login
    {
        public string Name { get; set; }

        public string Password { get; set; }

        public bool IsSysadmin { get; set; }
    }

    public sealed class Database
    {
        public string Name { get; set; }

        public string Owner { get; set; }

        public List<string> FileGroups { get; } = new List<string> { "PRIMARY" };

        public HashSet<string> Tables { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Database users and the logins they stand for.
        /// </summary>
        public Dictionary<string, string> Users { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, HashSet<string>> Grants { get; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class SessionState
    {
        public Login Login { get; set; }

        public string Database { get; set; }

        /// <summary>
        /// Whether the request ran a USE, which SQL Server answers with the database-change notice even when the
        /// database stays the same.
        /// </summary>
        public bool UsedDatabase { get; set; }
    }

    internal sealed class QueryResult
    {
        public QueryResult(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    /// <summary>
    /// Sysadmins hold every permission, a database's owner every permission in it, and other logins what was
    /// granted to their user in the database.
    /// </summary>
    public sealed class Catalogue
    {
        private const string Identifier = @"(\[(?:[^\]]|\]\])+\]|""[^""]+""|[\w#$]+)";
        private const string Value = @"(@\w+|N?'(?:[^']|'')*'|null)";
        private const string LocalSystemSid = "0x010100000000000512000000";

        private readonly object _lock = new object();
        private readonly Dictionary<string, Login> _logins = new Dictionary<string, Login>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Database> _databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<Regex, Func<Match, Func<string, object>, SessionState, QueryResult>>> _statements;

        public Catalogue()
        {
            foreach (var name in new[] { "master", "tempdb", "model", "msdb" })
            {
                _databases.Add(name, new Database { Name = name, Owner = "sa" });
            }

            _statements = new List<KeyValuePair<Regex, Func<Match, Func<string, object>, SessionState, QueryResult>>>();
            // The sys.database_principals count covers only the users recorded for the database.
            // SQL Server's view also lists fixed roles and system principals, which are missing
            // here. The four system databases start with no users at all.
            Add(@"select count\(\*\) from sys\.(databases|tables|server_principals|database_principals)(?: where name = " + Value + ")?", CountCatalogueView);
            Add(@"select has_perms_by_name\(" + Value + ", " + Value + ", " + Value + @"\)", HasPermissionsByName);
            Add(@"select system_user", (match, value, session) => new QueryResult(session.Login.Name));
            // Only the SID in LocalSystemSid resolves to a name, and every other SID gives null.
            // SQL Server looks up any Windows SID.
            Add(@"select suser_sname\((0x[0-9a-f]+)\)", (match, value, session) => new QueryResult(match.Groups[1].Value.Equals(LocalSystemSid, StringComparison.OrdinalIgnoreCase) ? @"NT AUTHORITY\SYSTEM" : null));
            Add("use " + Identifier, (match, value, session) => Use(session, Unquote(match.Groups[1].Value), 911));
            Add("create database " + Identifier, CreateDatabase);
            Add("alter database " + Identifier + " add filegroup " + Identifier, AddFileGroup);
            Add("create login " + Identifier + " from windows", CreateWindowsLogin);
            Add("create user " + Identifier + " for login " + Identifier, CreateUser);
            Add(@"grant ([\w ,]+) to " + Identifier, Grant);
            Add(@"create table (?:" + Identifier + @"\.)?" + Identifier + @" ?\(.*\)", CreateTable);
        }

        public IReadOnlyDictionary<string, Database> Databases
        {
            get { return _databases; }
        }

        public void AddLogin(string name, string password, bool isSysadmin)
        {
            lock (_lock)
            {
                _logins[name] = new Login { Name = name, Password = password, IsSysadmin = isSysadmin };
            }
        }

        internal Login Authenticate(string userName, string password)
        {
            lock (_lock)
            {
                Login login;
                if (!_logins.TryGetValue(userName, out login) || login.Password == null || login.Password != password)
                {
                    throw new SqlError(18456, 14, $"Login failed for user '{userName}'.");
                }

                return login;
            }
        }

        /// <summary>
        /// Runs one statement; gives the single value of a query, or null for a statement without a result.
        /// </summary>
        internal QueryResult Execute(string sql, IDictionary<string, object> parameters, SessionState session)
        {
            var statement = Regex.Replace(sql.Trim().TrimEnd(';'), @"\s+", " ");
            Func<string, object> value = token => Evaluate(token, parameters);
            foreach (var pair in _statements)
            {
                var match = pair.Key.Match(statement);
                if (match.Success)
                {
                    lock (_lock)
                    {
                        return pair.Value(match, value, session);
                    }
                }
            }

            // Any text that matches none of the registered patterns fails with error 102 here,
            // even valid T-SQL such as a batch of several statements or a spelling the patterns do
            // not cover. SQL Server would parse and run it.
            throw new SqlError(102, 15, $"Incorrect syntax near '{statement}': the SQL Server stand-in does not know this statement.");
        }

        internal QueryResult Use(SessionState session, string databaseName, int missingDatabaseError)
        {
            var database = GetDatabase(databaseName, missingDatabaseError);
            if (!CanAccess(session.Login, database))
            {
                throw new SqlError(916, 14, $"The server principal \"{session.Login.Name}\" is not able to access the database \"{database.Name}\" under the current security context.");
            }

            session.Database = database.Name;
            session.UsedDatabase = true;
            return null;
        }

        private void Add(string pattern, Func<Match, Func<string, object>, SessionState, QueryResult> handler)
        {
            _statements.Add(new KeyValuePair<Regex, Func<Match, Func<string, object>, SessionState, QueryResult>>(
                new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), handler));
        }

        private QueryResult CountCatalogueView(Match match, Func<string, object> value, SessionState session)
        {
            IEnumerable<string> names;
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "databases":
                    names = _databases.Keys;
                    break;
                case "tables":
                    names = _databases[session.Database].Tables;
                    break;
                case "server_principals":
                    names = _logins.Keys;
                    break;
                default:
                    names = _databases[session.Database].Users.Keys;
                    break;
            }

            return new QueryResult(names.Count(name => !match.Groups[2].Success || name.Equals((string)value(match.Groups[2].Value), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// HAS_PERMS_BY_NAME(securable, class, permission): a database named (or the current one), the current
        /// database's schema, or the server.
        /// </summary>
        private QueryResult HasPermissionsByName(Match match, Func<string, object> value, SessionState session)
        {
            var securable = (string)value(match.Groups[1].Value);
            var securableClass = ((string)value(match.Groups[2].Value)).ToLowerInvariant();
            var permission = ((string)value(match.Groups[3].Value)).ToLowerInvariant();
            // For the server class the answer depends only on sysadmin membership, and the
            // requested permission is ignored. SQL Server checks the named server permission, so a
            // login holding it without being sysadmin gets 0 here.
            if (securableClass == "server")
            {
                return new QueryResult(session.Login.IsSysadmin ? 1 : 0);
            }

            Database database;
            var databaseName = securableClass == "database" && securable != null ? Unquote(securable) : session.Database;
            return _databases.TryGetValue(databaseName, out database)
                ? new QueryResult(HasPermission(session.Login, database, permission) ? 1 : 0)
                : new QueryResult(null);
        }

        private QueryResult CreateDatabase(Match match, Func<string, object> value, SessionState session)
        {
            var name = Unquote(match.Groups[1].Value);
            Demand(session, _databases["master"], "create database", 262, "CREATE DATABASE permission denied in database 'master'.");
            if (_databases.ContainsKey(name))
            {
                throw new SqlError(1801, 16, $"Database '{name}' already exists. Choose a different database name.");
            }

            var database = new Database { Name = name, Owner = session.Login.Name };
            database.Users.Add("dbo", session.Login.Name);
            _databases.Add(name, database);
            return null;
        }

        private QueryResult AddFileGroup(Match match, Func<string, object> value, SessionState session)
        {
            var database = GetDatabase(Unquote(match.Groups[1].Value), 911);
            Demand(session, database, "alter", 5011, $"User does not have permission to alter database '{database.Name}'.");
            // Adding a file group that already exists puts a duplicate name in the list. SQL
            // Server rejects the statement instead.
            database.FileGroups.Add(Unquote(match.Groups[2].Value));
            return null;
        }

        private QueryResult CreateWindowsLogin(Match match, Func<string, object> value, SessionState session)
        {
            var name = Unquote(match.Groups[1].Value);
            Demand(session, _databases["master"], "alter any login", 15247, "User does not have permission to perform this action.");
            if (_logins.ContainsKey(name))
            {
                throw new SqlError(15025, 16, $"The server principal '{name}' already exists.");
            }

            _logins.Add(name, new Login { Name = name });
            return null;
        }

        private QueryResult CreateUser(Match match, Func<string, object> value, SessionState session)
        {
            var database = _databases[session.Database];
            var userName = Unquote(match.Groups[1].Value);
            var loginName = Unquote(match.Groups[2].Value);
            Demand(session, database, "alter any user", 15247, "User does not have permission to perform this action.");
            if (!_logins.ContainsKey(loginName))
            {
                throw new SqlError(15007, 16, $"'{loginName}' is not a valid login or you do not have permission.");
            }

            if (database.Users.ContainsKey(userName))
            {
                throw new SqlError(15023, 16, $"User, group, or role '{userName}' already exists in the current database.");
            }

            database.Users.Add(userName, loginName);
            return null;
        }

        private QueryResult Grant(Match match, Func<string, object> value, SessionState session)
        {
            var database = _databases[session.Database];
            var userName = Unquote(match.Groups[2].Value);
            Demand(session, database, "control", 4613, "Grantor does not have GRANT permission.");
            if (!database.Users.ContainsKey(userName))
            {
                throw new SqlError(15151, 16, $"Cannot find the user '{userName}', because it does not exist or you do not have permission.");
            }

            HashSet<string> permissions;
            if (!database.Grants.TryGetValue(userName, out permissions))
            {
                database.Grants.Add(userName, permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }

            // Permission names are stored as written without any check. SQL Server rejects a name
            // it does not know.
            permissions.UnionWith(match.Groups[1].Value.Split(',').Select(permission => Regex.Replace(permission.Trim().ToLowerInvariant(), " +", " ")));
            return null;
        }

        private QueryResult CreateTable(Match match, Func<string, object> value, SessionState session)
        {
            var database = _databases[session.Database];
            var name = Unquote(match.Groups[2].Value);
            Demand(session, database, "create table", 262, $"CREATE TABLE permission denied in database '{database.Name}'.");
            if (!database.Tables.Add(name))
            {
                throw new SqlError(2714, 16, $"There is already an object named '{name}' in the database.");
            }

            return null;
        }

        private Database GetDatabase(string name, int missingDatabaseError)
        {
            Database database;
            if (!_databases.TryGetValue(name, out database))
            {
                throw new SqlError(missingDatabaseError, 16, missingDatabaseError == 4060
                    ? $"Cannot open database \"{name}\" requested by the login. The login failed."
                    : $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            }

            return database;
        }

        private static void Demand(SessionState session, Database database, string permission, int error, string message)
        {
            if (!HasPermission(session.Login, database, permission))
            {
                throw new SqlError(error, 14, message);
            }
        }

        private static bool HasPermission(Login login, Database database, string permission)
        {
            HashSet<string> permissions;
            var user = database.Users.FirstOrDefault(pair => pair.Value.Equals(login.Name, StringComparison.OrdinalIgnoreCase)).Key;
            // Granted permissions count only when the name matches exactly, with case ignored.
            // CONTROL granted on a database does not imply CREATE TABLE or ALTER here, unlike SQL
            // Server, where CONTROL covers every permission on the securable.
            return login.IsSysadmin
                || database.Owner.Equals(login.Name, StringComparison.OrdinalIgnoreCase)
                || (user != null && database.Grants.TryGetValue(user, out permissions) && permissions.Contains(permission));
        }

        private static bool CanAccess(Login login, Database database)
        {
            return login.IsSysadmin || database.Name == "master" || database.Name == "tempdb"
                || database.Users.Values.Contains(login.Name, StringComparer.OrdinalIgnoreCase);
        }

        private static object Evaluate(string token, IDictionary<string, object> parameters)
        {
            if (token.StartsWith("@"))
            {
                object parameter;
                if (!parameters.TryGetValue(token, out parameter))
                {
                    throw new SqlError(137, 15, $"Must declare the scalar variable \"{token}\".");
                }

                return parameter;
            }

            return token.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : token.Substring(token.IndexOf('\'') + 1).TrimEnd('\'').Replace("''", "'");
        }

        private static string Unquote(string identifier)
        {
            return identifier.StartsWith("[") ? identifier.Substring(1, identifier.Length - 2).Replace("]]", "]") : identifier.Trim('"');
        }
    }
}
