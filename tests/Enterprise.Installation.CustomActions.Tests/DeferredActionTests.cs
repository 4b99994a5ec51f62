/*
 * Exercises the deferred execute, rollback and commit passes: each test prepares files, registry
 * keys or directory entries, calls SaveProperties to store the session, then calls RunDeferred
 * with the pass name. Results are read from the return value and from the (START), (FINISH) and
 * (SKIP) lines in installation.Log, which name each step by its type, so several expected lines
 * are built from typeof. Feature sets a feature's current and requested install states, and Answer
 * queues the replies to error prompts, which choose between retry, ignore and abort. The admin
 * console registry key and the directory variable are process-wide, so tests delete or reset them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Helpers;
using Enterprise.Common.Logging;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Enterprise.Installation.CustomActions.ActionSteps;
using Example;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class DeferredActionTests
    {
        /// <summary>
        /// Reinstall properties shared by the upgrade tests.
        /// </summary>
        private static readonly string[] Upgrade = { "REINSTALLMODE=vomus", "PREVIOUS_INSTALLED_VERSION=#16777216" };

        [Fact]
        public void UpgradeRemovesBasesBootstrapAndMovedAssembliesAndCommitDiscardsTheBackups()
        {
            using (var installation = new TestInstallation(Upgrade).Feature("Service", InstallState.Local, InstallState.Unknown))
            {
                // Nested one folder deep, so the checks below show the whole bases tree goes, not
                // just its files.
                var bases = CreateFile(installation.DataDir, "bases", "sub", "base.dat");
                CreateFile(installation.DataDir, "bootstrap", "boot.dat");
                var movedAssembly = CreateFile(installation.InstallDir, "Enterprise.Dlp.Interop.dll");
                var properties = installation.SaveProperties();

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                Assert.False(Directory.Exists(Path.Combine(installation.DataDir, "bases")));
                Assert.False(Directory.Exists(Path.Combine(installation.DataDir, "bootstrap")));
                Assert.False(File.Exists(movedAssembly));
                // The removed assembly is kept under TempFolder\DeletedFiles until the pass is
                // committed or rolled back.
                Assert.True(File.Exists(Path.Combine(properties.TempFolder, "DeletedFiles", "Enterprise.Dlp.Interop.dll")));
                // Saving the installation id is skipped on an upgrade.
                Assert.Contains("(SKIP) execute " + typeof(SaveInstallationIdActionStepBase<IInstallerEnvironment, DemoActionProperties>), installation.Log);
                Assert.Contains("(FINISH) execute " + typeof(DeleteBasesFolderOnUpgradeOrRepairActionStep<IInstallerEnvironment, DemoActionProperties>), installation.Log);

                Assert.Equal(ActionResult.Success, installation.RunDeferred("commit"));
                // Commit discards every backup, leaving TempFolder empty.
                Assert.Empty(Directory.GetFileSystemEntries(properties.TempFolder));
            }
        }

        [Fact]
        public void AFailedStepIsRetriedAndAbortRollsBackTheExecutedStepsNewestFirst()
        {
            // The first failure is answered with Retry and the second with Cancel, which is why
            // the error line appears exactly twice and the pass ends in UserExit.
            using (var installation = new TestInstallation(Upgrade).Answer(MessageResult.Retry, MessageResult.Cancel)
                .Feature("Service", InstallState.Local, InstallState.Unknown).Feature("AdminConsole", InstallState.Local, InstallState.Unknown))
            {
                var bases = CreateFile(installation.DataDir, "bases", "sub", "base.dat");
                var movedAssembly = CreateFile(installation.InstallDir, "Enterprise.Dlp.Interop.dll");
                // Recreated with only Version, so after rollback the old value must come back and
                // NameString must be absent.
                RegistryHelper.LocalMachine32.DeleteSubKeyTree(DemoAdminConsole.RegistryPath, false);
                using (var key = RegistryHelper.LocalMachine32.CreateSubKey(DemoAdminConsole.RegistryPath))
                {
                    key.SetValue("Version", "1.0.0");
                }

                // The security groups step fails after the console registration: a user holds one of the group names.
                Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN", "DC=upgrade,DC=test");
                try
                {
                    // A user already named like one of the groups makes group creation fail.
                    new DirectoryEntryFactory(new EmptyComponentLogger(), true, false).CreateDirectoryEntry("LDAP://CN=Users,DC=upgrade,DC=test")
                        .Children.Add("CN=Demo Operators", "user").CommitChanges();
                    installation.SaveProperties();

                    Assert.Equal(ActionResult.UserExit, installation.RunDeferred("execute"));
                }
                finally
                {
                    // Reset even if an assertion fails, so later tests run without a domain.
                    Environment.SetEnvironmentVariable("DIRECTORY_STANDIN_DOMAIN", null);
                }

                var log = installation.Log;
                Assert.Equal(2, log.Split('\n').Count(line => line.StartsWith("User: The step DemoRegisterSecurityGroupsStep completed with an error")));
                // Rollback runs newest first: the console registration, then the bases folder,
                // then the moved assemblies.
                Assert.True(log.IndexOf("(START) rollback Example.DemoAdminConsoleRegistrationStep")
                    < log.IndexOf("(START) rollback " + typeof(DeleteBasesFolderOnUpgradeOrRepairActionStep<IInstallerEnvironment, DemoActionProperties>)));
                Assert.True(log.IndexOf("(START) rollback " + typeof(DeleteBasesFolderOnUpgradeOrRepairActionStep<IInstallerEnvironment, DemoActionProperties>))
                    < log.IndexOf("(START) rollback " + typeof(DeleteMovedAssembliesForUpgradeActionStep<IInstallerEnvironment, DemoActionProperties>)));
                // The step that failed is not rolled back.
                Assert.DoesNotContain("rollback Example.DemoRegisterSecurityGroupsStep", log);
                Assert.Equal("data", File.ReadAllText(bases));
                Assert.True(File.Exists(movedAssembly));
                Assert.Equal("1.0.0", ReadConsoleValue("Version"));
                Assert.Null(ReadConsoleValue("NameString"));
                // Removes the key so other tests start without it.
                RegistryHelper.LocalMachine32.DeleteSubKeyTree(DemoAdminConsole.RegistryPath);
            }
        }

        [Fact]
        public void InDeleteModeAFailedStepMayBeIgnored()
        {
            // REMOVE=ALL is a full uninstall; answering Ignore lets the later steps run and the
            // pass still succeed.
            using (var installation = new TestInstallation("REMOVE=ALL").Answer(MessageResult.Ignore))
            {
                installation.SaveProperties();

                // The installation folder does not exist, so the file lock check fails.
                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                // Generic steps are named in the error line with their arity suffix, here `2.
                Assert.Contains("User: The step CheckFilesLockActionStep`2 completed with an error", installation.Log);
                Assert.Contains("(FINISH) execute " + typeof(CheckFilesLockActionStep<IInstallerEnvironment, DemoActionProperties>), installation.Log);
                Assert.Contains("(FINISH) execute Example.DemoCheckServicePortIsFreeStep", installation.Log);
            }
        }

        [Fact]
        public void DeleteRemovesTheAdminConsoleKeyTree()
        {
            using (var installation = new TestInstallation("REMOVE=ALL").Feature("AdminConsole", InstallState.Local, InstallState.Absent))
            {
                // Created so that the file lock check, which fails on a missing folder, lets the
                // pass succeed.
                Directory.CreateDirectory(installation.InstallDir);
                // A nested key, so only removing the whole tree leaves RegistryPath absent.
                RegistryHelper.LocalMachine32.CreateSubKey(DemoAdminConsole.RegistryPath + @"\NodeTypes").Close();
                installation.SaveProperties();

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                Assert.Null(RegistryHelper.LocalMachine32.OpenSubKey(DemoAdminConsole.RegistryPath));
            }
        }

        [Fact]
        public void InstallRegistersTheAdminConsoleAndItsRollbackDeletesTheKeyTree()
        {
            using (var installation = new TestInstallation().Feature("AdminConsole", InstallState.Absent, InstallState.Local))
            {
                installation.SaveProperties();

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                Assert.Equal("Demo Product Administration Console", ReadConsoleValue("NameString"));
                Assert.Equal("2.1.300", ReadConsoleValue("Version"));
                using (var key = RegistryHelper.LocalMachine32.OpenSubKey(DemoAdminConsole.RegistryPath))
                {
                    // UseCustomHelp is a DWORD of 1, and the Standalone and NodeTypes subkeys have
                    // empty default values.
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("UseCustomHelp"));
                    Assert.Equal(1, key.GetValue("UseCustomHelp"));
                    Assert.Equal(string.Empty, key.OpenSubKey("Standalone").GetValue(string.Empty));
                    Assert.Equal(string.Empty, key.OpenSubKey("NodeTypes").GetValue(string.Empty));
                }

                // Rollback of a fresh registration deletes the whole key tree instead of restoring
                // values.
                Assert.Equal(ActionResult.Success, installation.RunDeferred("rollback"));
                Assert.Contains("(START) rollback Example.DemoAdminConsoleRegistrationStep", installation.Log);
                Assert.Null(RegistryHelper.LocalMachine32.OpenSubKey(DemoAdminConsole.RegistryPath));
            }
        }

        [Fact]
        public void CheckFilesLockWaitsForALockedFileAndFailsWhileItStaysLocked()
        {
            using (var installation = new TestInstallation(Upgrade).Answer(MessageResult.Cancel))
            {
                var file = CreateFile(installation.InstallDir, "bin", "locked.dll");
                installation.SaveProperties();

                var watch = Stopwatch.StartNew();
                // Held with FileShare.None and released by the timer after one second; the step
                // waits for it, so execute still succeeds.
                var locked = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using (new Timer(_ => locked.Dispose(), null, 1000, Timeout.Infinite))
                {
                    Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                }

                // Even though the lock lasts one second, the pass takes at least five seconds.
                Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(40));
                // Kept locked for the whole second run, so the check fails and the Cancel answer
                // ends the pass with UserExit.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    Assert.Equal(ActionResult.UserExit, installation.RunDeferred("execute"));
                }

                Assert.Contains("File " + file + " is locked.", installation.Log);
            }
        }

        [Fact]
        public void InstallWithTheServiceWritesTheBackendDatabaseConfiguration()
        {
            using (var installation = new TestInstallation("SQL_SERVER_NAME=dbhost", "BACKUP_DATABASE_NAME=DemoDb", "SQL_ADDITIONAL_PARAMETERS=Encrypt=false;")
                .Feature("Service", InstallState.Absent, InstallState.Local))
            {
                installation.SaveProperties();

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                // On a fresh install the file lock check is skipped.
                Assert.Contains("(SKIP) execute " + typeof(CheckFilesLockActionStep<IInstallerEnvironment, DemoActionProperties>), installation.Log);
                // The file is named after the configuration type and placed under Configuration in
                // the install folder.
                var configuration = File.ReadAllText(Path.Combine(installation.InstallDir, "Configuration", typeof(BackendDatabaseConfiguration).Name + ".xml"));
                Assert.Contains("<SqlServerName>dbhost</SqlServerName>", configuration);
                Assert.Contains("<DatabaseName>DemoDb</DatabaseName>", configuration);
                Assert.Contains("<AdditionalConnectionParametes>Encrypt=false;</AdditionalConnectionParametes>", configuration);
            }
        }

        [Fact]
        public void EachInstallSavesANewInstallationId()
        {
            using (var installation = new TestInstallation())
            {
                installation.SaveProperties();
                // Rewritten on every execute pass, so the two reads below can be compared.
                var identityFile = Path.Combine(installation.InstallDir, "Configuration", "InstallationIdentitySubset.xml");

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                var first = File.ReadAllText(identityFile);
                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));

                Assert.Contains("<InstallationIdentifier>", first);
                Assert.NotEqual(first, File.ReadAllText(identityFile));
            }
        }

        [Fact]
        public void CommitCopiesTheInstallerLogIntoTheLogsFolder()
        {
            using (var installation = new TestInstallation())
            {
                installation.SaveProperties();

                Assert.Equal(ActionResult.Success, installation.RunDeferred("commit"));
                // Only the first 200 characters are compared, so the test holds whatever is logged
                // after the copy is made.
                Assert.StartsWith(installation.Log.Substring(0, 200), File.ReadAllText(Path.Combine(installation.InstallDir, "logs", "install.log")));
            }
        }

        [Fact]
        public void PropertiesWithoutACultureCodeRunWithTheInvariantCulture()
        {
            using (var installation = new TestInstallation())
            {
                installation.SaveProperties();
                // Removes the culture element from the properties SaveProperties stored, so
                // execute must run without one.
                installation.Session["AGGREGATED_ACTION_PROPERTIES"] = installation.Session["AGGREGATED_ACTION_PROPERTIES"].Replace("<CultureCode>1033</CultureCode>", string.Empty);

                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
            }
        }

        [Fact]
        public void RollbackRunRestoresTheBasesFolderAndTheMovedAssemblies()
        {
            using (var installation = new TestInstallation(Upgrade).Feature("Service", InstallState.Local, InstallState.Unknown))
            {
                var bases = CreateFile(installation.DataDir, "bases", "sub", "base.dat");
                var movedAssembly = CreateFile(installation.InstallDir, "Enterprise.Dlp.Interop.dll");
                var properties = installation.SaveProperties();
                Assert.Equal(ActionResult.Success, installation.RunDeferred("execute"));
                Assert.False(File.Exists(bases));

                Assert.Equal(ActionResult.Success, installation.RunDeferred("rollback"));
                Assert.Equal("data", File.ReadAllText(bases));
                Assert.True(File.Exists(movedAssembly));
                // Rollback also deletes the DeletedBases* backup folders it restored from.
                Assert.Empty(Directory.GetDirectories(properties.TempFolder, "DeletedBases*"));
            }
        }

        /// <summary>
        /// Joins the folder with the given segments, creates the parent folders and writes "data",
        /// which the rollback checks read back.
        /// </summary>
        internal static string CreateFile(string folder, params string[] path)
        {
            var file = Path.Combine(new[] { folder }.Concat(path).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "data");
            return file;
        }

        /// <summary>
        /// The key must exist, since OpenSubKey returns null otherwise; a missing value gives null,
        /// as the NameString check needs.
        /// </summary>
        private static string ReadConsoleValue(string name)
        {
            using (var key = RegistryHelper.LocalMachine32.OpenSubKey(DemoAdminConsole.RegistryPath))
            {
                return (string)key.GetValue(name);
            }
        }
    }
}
