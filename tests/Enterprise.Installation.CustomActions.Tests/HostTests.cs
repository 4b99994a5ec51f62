/*
 * Tests host-level work: the service port check, the logon-as-service right, security group
 * creation in the directory and the Windows Forms pickers for accounts and SQL servers. Deferred
 * tests call SaveProperties, then RunDeferred("execute"), and read the step lines in the log.
 * Directory tests name a domain in the DIRECTORY_STANDIN_DOMAIN variable, read through
 * DirectoryEntryFactory, and clear it in finally because it is process-wide. Dialog tests call
 * AnswerDialog before the code that shows a modal form, so a timer fills in and closes the form
 * while that code waits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Helpers.Win32;
using Enterprise.Common.Logging;
using Enterprise.Installation.CustomActions.Actions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class HostTests
    {
        [Fact]
        public void CheckServicePortIsFreeFailsOnAPortInUse()
        {
            // Port 0 makes the system pick a port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var occupied = new TestInstallation("SERVICE_PORT=" + port).Answer(MessageResult.Cancel))
            using (var free = new TestInstallation("SERVICE_PORT=" + (port + 1)))
            {
                occupied.SaveProperties();
                free.SaveProperties();

                Assert.Equal(ActionResult.UserExit, occupied.RunDeferred("execute"));
                // Released only after the occupied run has seen the port in use.
                listener.Stop();
                Assert.Contains($"User: The step DemoCheckServicePortIsFreeStep completed with an error: The port {port} is occupied by another application.", occupied.Log);
                Assert.Equal(ActionResult.Success, free.RunDeferred("execute"));
                Assert.Contains("(FINISH) execute Example.DemoCheckServicePortIsFreeStep", free.Log);
            }
        }

        [Fact]
        public void InstallGivesAUserServiceAccountTheLogonAsServiceRight()
        {
            using (var user = new TestInstallation("SERVICE_ACCOUNT_DLG_USER_TYPE=UserAccount", "SERVICE_ACCOUNT_DLG_USER=svc-right@corp.test"))
            using (var local = new TestInstallation())
            {
                user.SaveProperties();
                local.SaveProperties();

                Assert.Equal(ActionResult.Success, user.RunDeferred("execute"));
                Assert.Equal(ActionResult.Success, local.RunDeferred("execute"));
                using (var rights = Registry.LocalMachine.OpenSubKey(LogonAsServiceHelper.RightsKeyPath, true))
                {
                    // Value 1 is stored for corp.test\svc-right, and the test deletes it to leave
                    // the key as it was.
                    Assert.Equal(1, rights.GetValue(@"corp.test\svc-right"));
                    rights.DeleteValue(@"corp.test\svc-right");
                }

                // The default account gets no right, so the step is skipped.
                Assert.Contains("(SKIP) execute Enterprise.Installation.CustomActions.ActionSteps.CreateLogonAsServiceRightActionStep", local.Log);
            }
        }

        [Fact]
        public void RegisterSecurityGroupsCreatesTheGroupsOnceInTheDomain()
        {
            const string domain = "DC=groups,DC=test";
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN", domain);
            try
            {
                using (var installation = new TestInstallation())
                {
                    installation.SaveProperties();
                    // A second execute must also succeed without making duplicates, which Single
                    // below proves.
                    Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                    Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));

                    var factory = new DirectoryEntryFactory(new EmptyComponentLogger(), true, false);
                    var administrators = factory.GetGroupsFromAd("Demo Administrators").Single();
                    var administratorsSid = factory.CreateDirectoryEntry(administrators.DistinguishedName.ToLdapPath()).GetSecurityIdentifier();
                    Assert.Equal("CN=Demo Administrators,CN=Users," + domain, administrators.DistinguishedName);
                    // The current user and this machine become members of the administrators
                    // group.
                    Assert.Equal(new[] { $"CN={Environment.UserName},CN=Users,{domain}", $"CN={Environment.MachineName},CN=Computers,{domain}" },
                        Values(factory, administrators.DistinguishedName, "member"));
                    Assert.Equal(new[] { "-2147483640" }, Values(factory, administrators.DistinguishedName, "groupType"));
                    // Each managed group is managed by the administrators group and carries one
                    // non-inherited access rule granting Write to that group's SID.
                    foreach (var managed in new[] { "Demo Operators", "Demo Security Officers" })
                    {
                        var group = factory.GetGroupsFromAd(managed).Single();
                        Assert.Equal(new[] { managed }, Values(factory, group.DistinguishedName, "sAMAccountName"));
                        Assert.Equal(new[] { administrators.DistinguishedName }, Values(factory, group.DistinguishedName, "managedBy"));
                        var rule = ((StandInDirectoryEntry)factory.CreateDirectoryEntry(group.DistinguishedName.ToLdapPath())).AccessRules.Single();
                        Assert.Equal(administratorsSid, rule.Sid);
                        Assert.Equal(ActiveDirectoryAccess.Write, rule.Access);
                        Assert.Equal(ActiveDirectorySecurityInheritance.None, rule.Inheritance);
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN", null);
            }
        }

        [Fact]
        public void RegisterSecurityGroupsReportsDirectoryErrorsAndIsSkippedWithoutADomain()
        {
            using (var noDomain = new TestInstallation())
            using (var conflict = new TestInstallation().Answer(MessageResult.Cancel))
            {
                noDomain.SaveProperties();
                // With no domain set the group step is skipped and the pass succeeds.
                Assert.Equal(ActionResult.Success, noDomain.RunDeferred("execute"));
                Assert.Contains("(SKIP) execute Example.DemoRegisterSecurityGroupsStep", noDomain.Log);

                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN", "DC=conflict,DC=test");
                try
                {
                    var users = new DirectoryEntryFactory(new EmptyComponentLogger(), true, false).CreateDirectoryEntry("LDAP://CN=Users,DC=conflict,DC=test");
                    users.Children.Add("CN=Demo Operators", "user").CommitChanges();
                    conflict.SaveProperties();

                    Assert.Equal(ActionResult.UserExit, conflict.RunDeferred("execute"));
                    // One existing name fails the step, and the message lists all three groups.
                    Assert.Contains("User: The step DemoRegisterSecurityGroupsStep completed with an error: Unable to create some of the groups " +
                        "Demo Administrators, Demo Operators, Demo Security Officers: The object already exists", conflict.Log);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN", null);
                }
            }
        }

        [Fact]
        public void SelectAccountActionsTakeTheUserPickedInTheObjectPicker()
        {
            using (var installation = new TestInstallation("SQL_ACCOUNT_DLG_USER=kept"))
            {
                // Armed before Run, since Run blocks while the modal picker is open.
                AnswerDialog(form => form.Controls.Find("UserPrincipalName", true).Single().Text = "svc@corp.test", DialogResult.OK);
                Assert.Equal(ActionResult.Success, installation.Run(environment => new SelectServiceAccountAction(environment).Run));
                // Cancel leaves SQL_ACCOUNT_DLG_USER at its earlier value, kept.
                AnswerDialog(form => form.Controls.Find("UserPrincipalName", true).Single().Text = "sql@corp.test", DialogResult.Cancel);
                Assert.Equal(ActionResult.Success, installation.Run(environment => new SelectSqlAccountUserAction(environment).Run));

                Assert.Equal("svc@corp.test", installation.Session["SERVICE_ACCOUNT_DLG_USER"]);
                Assert.Equal("kept", installation.Session["SQL_ACCOUNT_DLG_USER"]);
            }
        }

        [Fact]
        public void SelectSqlServerFormCallsBackWithThePickedServerOnly()
        {
            var table = new DataTable();
            table.Columns.Add("ServerName");
            table.Columns.Add("InstanceName");
            table.Columns.Add("Version");
            table.Rows.Add("DB1", "MAIN", "15.0.2000.5");
            table.Rows.Add("DB2", string.Empty, string.Empty);
            // DB2 has no instance or version, which its text form below shows as "DB2\".
            var servers = table.Rows.Cast<DataRow>().Select(row => new SqlServerInfo(row)).ToList();
            var picked = new List<SqlServerInfo>();
            using (var installation = new TestInstallation())
            {
                foreach (var result in new[] { DialogResult.OK, DialogResult.Cancel })
                {
                    // Selects DB2 each time; only the OK pass may reach the callback.
                    AnswerDialog(form => ((ListBox)form.Controls.Find("ServerList", true).Single()).SelectedIndex = 1, result);
                    using (var form = new SelectSqlServerForm(new UiResourceManager(new InstallerSession(installation.Session)), servers))
                    {
                        Assert.Equal("Select SQL Server", form.Text);
                        // Called once per dialog result, yet picked ends with one server, so
                        // Cancel calls nothing.
                        form.RetrieveServer(picked.Add, null);
                    }
                }
            }

            Assert.Equal(new[] { @"DB2\" }, picked.Select(server => server.ToString()));
        }

        /// <summary>
        /// Fills in the next dialog that shows, and closes it with the result.
        /// </summary>
        private static void AnswerDialog(Action<Form> fillIn, DialogResult result)
        {
            // A Windows Forms timer, so Tick runs on the thread whose message loop the modal
            // dialog drives.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, arguments) =>
            {
                // The newest modal form is the one just shown; until it appears the timer keeps
                // ticking.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(open => open.Modal);
                if (form != null)
                {
                    // Disposed before filling in, so the form is answered only once.
                    timer.Dispose();
                    fillIn(form);
                    // Setting DialogResult on a modal form closes it and returns that result to
                    // the caller.
                    form.DialogResult = result;
                }
            };
            timer.Start();
        }

        private static IEnumerable<string> Values(IDirectoryEntryFactory factory, string distinguishedName, string property)
        {
            // Returns every value of a possibly multi-valued directory property as a string.
            return factory.CreateDirectoryEntry(distinguishedName.ToLdapPath()).Properties[property].Values.Select(value => value.GetString());
        }
    }
}
