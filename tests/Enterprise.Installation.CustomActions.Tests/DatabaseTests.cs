/*
 * Runs the SQL-side custom actions against an in-process SqlServer that StartServer starts with
 * the installer and plain logins. Each test builds a TestInstallation from ConnectionProperties,
 * runs CheckSqlConnectionDataAction and reads back the session properties it writes:
 * ERROR_SQL_CONNECTION, CHECK_SQL_CONNECTION and SQL_CONNECTION_DATA.
 * ProcessWatchdogAccountSettingsAction is run after that check in the same installation, and the
 * deferred "execute" pass runs only after SaveProperties has stored the session those two actions
 * filled. The last test calls SqlHelper directly to check permission reporting and the extra-check
 * callback of CheckConnection.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Configuration.Cryptography;
using Enterprise.Installation.CustomActions.Actions;
using Enterprise.Resources.Strings;
using Example;
using Microsoft.Deployment.WindowsInstaller;
using SqlServerStandIn;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Credential part of a connection string; Sql appends it after Data Source, and
        /// ConnectionProperties passes it as SQL_ADDITIONAL_PARAMETERS, so by default every action
        /// connects as the installer login.
        /// </summary>
        private const string Installer = "Integrated Security=false;User ID=installer;Password=Pa55word;";
        /// <summary>
        /// Same password for the plain login, which StartServer adds with the flag false and which
        /// holds only what a test grants it per database.
        /// </summary>
        private const string Plain = "Integrated Security=false;User ID=plain;Password=Pa55word;";

        /// <summary>
        /// Each row pairs the expected start of ERROR_SQL_CONNECTION with one property that breaks
        /// the otherwise working defaults; SERVER_VERSION is also read by the test itself to start
        /// an older server.
        /// </summary>
        [Theory]
        [InlineData("The SQL server name must not be empty.", "SQL_SERVER_NAME=")]
        [InlineData("The database name must not be empty.", "BACKUP_DATABASE_NAME=")]
        [InlineData("A local alias such as", "SQL_SERVER_NAME=(local)")]
        [InlineData("Login failed for user 'installer'.", "SQL_ADDITIONAL_PARAMETERS=Integrated Security=false;User ID=installer;Password=wrong;")]
        [InlineData("This version of SQL Server is not supported.", "SERVER_VERSION=9.0.5000")]
        [InlineData("The system database [Master] cannot be used.", "BACKUP_DATABASE_NAME=[Master]")]
        [InlineData("The account must have the following permissions for 127.0.0.1,", "SQL_ADDITIONAL_PARAMETERS=" + Plain)]
        public void CheckSqlConnectionDataRefusesWhatCannotServe(string expectedMessage, params string[] properties)
        {
            // Takes the text after the 15-character prefix of a SERVER_VERSION= property, so
            // "SERVER_VERSION=9.0.5000" gives "9.0.5000"; rows without one start a 15.0.2000
            // server.
            using (var server = StartServer(Array.Find(properties, property => property.StartsWith("SERVER_VERSION="))?.Substring(15) ?? "15.0.2000"))
            using (var installation = new TestInstallation(ConnectionProperties(server, properties)).Answer(MessageResult.Cancel))
            {
                // A value the action cannot have written, so the last assertion proves
                // SQL_CONNECTION_DATA is rewritten even on refusal, here with an empty ServerName
                // element.
                installation.Session["SQL_CONNECTION_DATA"] = "stale";

                Assert.Equal(ActionResult.UserExit, installation.Run(environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run));
                Assert.StartsWith(expectedMessage, installation.Session["ERROR_SQL_CONNECTION"]);
                // CHECK_SQL_CONNECTION is "True" only after a passed check; a refusal leaves it
                // empty.
                Assert.Equal(string.Empty, installation.Session["CHECK_SQL_CONNECTION"]);
                Assert.Contains("<ServerName />", installation.Session["SQL_CONNECTION_DATA"]);
            }
        }

        /// <summary>
        /// NewDb does not exist, EmptyDb has no tables, CurrentDb holds the version table and OldDb
        /// holds only an unrelated table; only the last is refused.
        /// </summary>
        [Theory]
        [InlineData("NewDb", true)]
        [InlineData("EmptyDb", true)]
        [InlineData("CurrentDb", true)]
        [InlineData("OldDb", false)]
        public void CheckSqlConnectionDataAcceptsANewAnEmptyOrACurrentDatabase(string database, bool isAccepted)
        {
            // Lets the CORP\setup account with password Setup#1 log on, which the UserAccount type
            // chosen below needs.
            Environment.SetEnvironmentVariable("LOGON_STANDIN_ACCOUNTS", @"CORP\setup=Setup#1");
            using (var server = StartServer())
            using (var installation = new TestInstallation(ConnectionProperties(server, "BACKUP_DATABASE_NAME=" + database, "SQL_ACCOUNT_DLG_USER_TYPE=UserAccount",
                @"SQL_ACCOUNT_DLG_USER=CORP\setup", "SQL_ACCOUNT_DLG_PASSWORD=Setup#1")).Answer(MessageResult.Cancel))
            {
                // The statements share one connection, so each "use" sets the database for the
                // create table after it.
                Sql(server, "create database EmptyDb", "create database CurrentDb", "use CurrentDb", "create table dbo.DemoCurrentVersion (Version int)",
                    "create database OldDb", "use OldDb", "create table Settings (Name nvarchar(10))");

                var result = installation.Run(environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run);

                // The password is read back through SessionManager and decoded before the result
                // is asserted, so every row, the refused one included, must store it encrypted
                // with LocalMachineSpecificCryptographyCodec.
                var connectionData = new SessionManager { Session = new InstallerSession(installation.Session) }.SqlConnectionData;
                Assert.Equal("Setup#1", new LocalMachineSpecificCryptographyCodec().Decode(connectionData.EncryptedPassword));
                Assert.Equal(isAccepted ? ActionResult.Success : ActionResult.UserExit, result);
                Assert.Equal(isAccepted ? "True" : string.Empty, installation.Session["CHECK_SQL_CONNECTION"]);
                Assert.Equal(isAccepted ? string.Empty : "The database holds data of an earlier version of the product. Choose another database.",
                    installation.Session["ERROR_SQL_CONNECTION"]);
            }
        }

        [Fact]
        public void CheckSqlConnectionDataIsSkippedOnUpgrade()
        {
            // The two reinstall properties make this an upgrade; no server is started, and the
            // absence of any "SQL:" log line shows no connection is tried.
            using (var installation = new TestInstallation("REINSTALLMODE=vomus", "PREVIOUS_INSTALLED_VERSION=#16777216", "SQL_ACCOUNT_DLG_USER_TYPE=CurrentAccount"))
            {
                Assert.Equal(ActionResult.Success, installation.Run(environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run));
                Assert.Equal("True", installation.Session["CHECK_SQL_CONNECTION"]);
                Assert.DoesNotContain("SQL:", installation.Log);
            }
        }

        [Fact]
        public void ProcessWatchdogAccountSettingsAsksTheServerForTheServiceAccountsLogin()
        {
            // Makes CORP\svc with Secret#1 a known account, so the user installation logs on and
            // the wrong and silent ones fail.
            Environment.SetEnvironmentVariable("LOGON_STANDIN_ACCOUNTS", @"CORP\svc=Secret#1");
            using (var server = StartServer())
            using (var local = new TestInstallation(ConnectionProperties(server)))
            using (var user = new TestInstallation(ConnectionProperties(server, "SERVICE_ACCOUNT_DLG_USER_TYPE=UserAccount", @"SERVICE_ACCOUNT_DLG_USER=CORP\svc", "SERVICE_ACCOUNT_DLG_PASSWORD=Secret#1")))
            using (var wrong = new TestInstallation(ConnectionProperties(server, "SERVICE_ACCOUNT_DLG_USER_TYPE=UserAccount", @"SERVICE_ACCOUNT_DLG_USER=CORP\svc", "SERVICE_ACCOUNT_DLG_PASSWORD=wrong")))
            using (var silent = new TestInstallation(ConnectionProperties(server, "UILevel=2", "SERVICE_ACCOUNT_DLG_USER_TYPE=UserAccount", @"SERVICE_ACCOUNT_DLG_USER=CORP\svc", "SERVICE_ACCOUNT_DLG_PASSWORD=wrong")))
            {
                // The connection check runs before the watchdog action in each installation; even
                // with the wrong password both return Success, and the failure shows only in
                // session properties.
                foreach (var installation in new[] { local, user, wrong })
                {
                    Assert.Equal(ActionResult.Success, installation.Run(environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run));
                    Assert.Equal(ActionResult.Success, installation.Run(environment => new ProcessWatchdogAccountSettingsAction<IInstallerEnvironment>(environment).Run));
                }

                // With the default account the server reports the SYSTEM login as the service
                // account's name.
                Assert.Equal(@"NT AUTHORITY\SYSTEM", local.Session["SERVICE_ACCOUNT_USER_NAME_FROM_SQL_SERVER"]);
                Assert.Equal("True", user.Session["CHECK_WATCHDOG_ACCOUNT"]);
                // With a user account the reported name is the installer login from
                // SQL_ADDITIONAL_PARAMETERS, and the domain part of CORP\svc goes to
                // WATCHDOG_DOMAIN.
                Assert.Equal("installer", user.Session["SERVICE_ACCOUNT_USER_NAME_FROM_SQL_SERVER"]);
                Assert.Equal("CORP", user.Session["WATCHDOG_DOMAIN"]);
                Assert.Equal(string.Empty, wrong.Session["CHECK_WATCHDOG_ACCOUNT"]);
                Assert.Equal("The user name or password is incorrect.", wrong.Session["ERROR_WATCHDOG_ACCOUNT"]);

                // With UILevel=2 the same wrong password is not turned into session properties:
                // the action ends in UserExit and logs an ApplicationException carrying the
                // message.
                Assert.Equal(ActionResult.UserExit, silent.RunWithoutProgressService(environment => new ProcessWatchdogAccountSettingsAction<IInstallerEnvironment>(environment).Run));
                Assert.Contains("System.ApplicationException: The user name or password is incorrect.", silent.Log);
            }
        }

        [Fact]
        public void InstallCreatesTheDatabaseAndGivesTheServiceAccountItsUser()
        {
            using (var server = StartServer())
            using (var installation = new TestInstallation(ConnectionProperties(server)).Feature("Database", InstallState.Absent, InstallState.Local))
            {
                installation.Run(environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run);
                installation.Run(environment => new ProcessWatchdogAccountSettingsAction<IInstallerEnvironment>(environment).Run);
                // Stores the session the two immediate actions filled, which the deferred pass
                // below reads.
                installation.SaveProperties();

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                var database = server.Catalogue.Databases["DemoDb"];
                // The database gets the DemoData filegroup next to PRIMARY, belongs to the login
                // that created it and has a user for the service account with data and execute
                // grants.
                Assert.Equal(new[] { "PRIMARY", "DemoData" }, database.FileGroups);
                Assert.Equal("installer", database.Owner);
                Assert.Equal(@"NT AUTHORITY\SYSTEM", database.Users[@"NT AUTHORITY\SYSTEM"]);
                Assert.Equal(new[] { "select", "insert", "update", "delete", "execute" }, database.Grants[@"NT AUTHORITY\SYSTEM"]);

                // Run again after the install, the check finds the version table and accepts the
                // database as the latest version.
                Assert.Equal(ActionResult.Success, installation.Run(environment => new CheckSqlConnectionDataAction(environment, DemoCreateSqlDatabaseStep.CurrentVersionTable).Run));
                Assert.Contains("Latest version of database found.", installation.Log);
            }
        }

        [Fact]
        public void AccountPermissionsListTheMissingOnesInUpperCase()
        {
            using (var server = StartServer())
            {
                // Same flag as plain; the difference between the two logins comes only from the
                // per-database grants below.
                server.Catalogue.AddLogin("granted", "Pa55word", false);
                // plain gets only CREATE TABLE in Shared, while granted also gets CONTROL and
                // CREATE XML SCHEMA COLLECTION.
                Sql(server, "create database Shared", "use Shared", "create user plain for login plain", "grant create table to plain",
                    "create user granted for login granted", "grant create table, control, create xml schema collection to granted");
                var resourceProvider = new StringsResourceProvider(System.Globalization.CultureInfo.InvariantCulture);
                var serverName = "127.0.0.1," + server.Port;
                string message;

                // The second check reuses the pooled connection that the first one left in Shared.
                foreach (var attempt in new[] { 1, 2 })
                {
                    // The message is passed as the assertion text, so a failing check shows its
                    // reason.
                    Assert.True(SqlHelper.CheckAccountSqlPermissions("Shared", serverName, "Integrated Security=false;User ID=granted;Password=Pa55word;", resourceProvider,
                        Credentials.CreateEmptyCredentials(), new Enterprise.Common.Logging.EmptyComponentLogger(), out message), message);
                }

                // A database that does not exist yet passes the permission check even for plain.
                Assert.True(SqlHelper.CheckAccountSqlPermissions("Missing", serverName, Plain, resourceProvider, Credentials.CreateEmptyCredentials(), new Enterprise.Common.Logging.EmptyComponentLogger(), out message));
                Assert.False(SqlHelper.CheckAccountSqlPermissions("Shared", serverName, Plain, resourceProvider, Credentials.CreateEmptyCredentials(), new Enterprise.Common.Logging.EmptyComponentLogger(), out message));
                // Missing permissions follow the heading one per line, upper case; CREATE TABLE is
                // absent because plain holds it.
                Assert.Equal("The account must have the following permissions for Shared: " + Environment.NewLine + "CONTROL DBO SCHEMA" + Environment.NewLine + "CREATE XML SCHEMA COLLECTION", message);
                // A failed login gives false too, and the message is the resource error text, a
                // new line, then the server's login error.
                Assert.False(SqlHelper.CheckAccountSqlPermissions("Shared", serverName, "Integrated Security=false;User ID=plain;Password=x;", resourceProvider, Credentials.CreateEmptyCredentials(), new Enterprise.Common.Logging.EmptyComponentLogger(), out message));
                Assert.StartsWith(resourceProvider.GetString_Installer_CheckSqlPermissionErrorMessage() + Environment.NewLine + "Login failed", message);

                string fullErrorInfo;
                // A non-empty string from the extra-check callback fails the connection check and
                // becomes the message.
                Assert.False(SqlHelper.CheckConnection(serverName, "Shared", Installer, Credentials.CreateEmptyCredentials(), resourceProvider, new Enterprise.Common.Logging.EmptyComponentLogger(),
                    out message, out fullErrorInfo, executer => "extra check failed", string.Empty));
                Assert.Equal("extra check failed", message);
                // An exception from the callback also fails the check; its Message becomes the
                // message and its full text, type name included, goes to fullErrorInfo.
                Assert.False(SqlHelper.CheckConnection(serverName, "Shared", Installer, Credentials.CreateEmptyCredentials(), resourceProvider, new Enterprise.Common.Logging.EmptyComponentLogger(),
                    out message, out fullErrorInfo, executer => { throw new InvalidOperationException("broken"); }, string.Empty));
                Assert.Equal("broken", message);
                Assert.Contains("InvalidOperationException", fullErrorInfo);
            }
        }

        /// <summary>
        /// Port 0 is passed and the actual port is read back from Port; callers dispose the server
        /// through using.
        /// </summary>
        private static SqlServer StartServer(string version = "15.0.2000")
        {
            var catalogue = new Catalogue();
            catalogue.AddLogin("installer", "Pa55word", true);
            catalogue.AddLogin("plain", "Pa55word", false);
            var server = new SqlServer(0, new Version(version), catalogue);
            server.Start();
            return server;
        }

        /// <summary>
        /// The stand-in's address (Mono resolves this machine's host name to no loopback address here) and the
        /// setup login; the properties given replace these.
        /// </summary>
        private static string[] ConnectionProperties(SqlServer server, params string[] properties)
        {
            return new[] { "SQL_SERVER_NAME=127.0.0.1," + server.Port, "BACKUP_DATABASE_NAME=DemoDb", "SQL_ACCOUNT_DLG_USER_TYPE=CurrentAccount",
                "SQL_ADDITIONAL_PARAMETERS=" + Installer }.Concat(properties).ToArray();
        }

        /// <summary>
        /// All statements run in order on one open connection, so a "use" statement changes the
        /// database for every statement after it.
        /// </summary>
        private static void Sql(SqlServer server, params string[] statements)
        {
            using (var connection = new SqlConnection($"Data Source=127.0.0.1,{server.Port};{Installer}"))
            {
                connection.Open();
                foreach (var statement in statements)
                {
                    new SqlCommand(statement, connection).ExecuteNonQuery();
                }
            }
        }
    }
}
