/*
 * Tests immediate custom actions by running each one through a TestInstallation and checking both
 * the returned ActionResult and the text written to the session log. The fixture builds a session
 * from property strings, queues the user's answers to questions in advance and gives each test its
 * own temporary folder. Counting log lines that start with "User:" shows how many times a question
 * was put to the user. Tests that touch process-wide state, such as the current directory, a named
 * mutex or registry keys, restore it in finally blocks or using scopes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Enterprise.Common.Helpers;
using Enterprise.Installation.CustomActions.Actions;
using Example;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class ImmediateActionTests
    {
        [Fact]
        public void LogProductVersionWritesTheInstallingVersion()
        {
            // This property overrides the default PRODUCT_VERSION of 2.1.300, because the fixture
            // keeps the last value given for each property name.
            using (var installation = new TestInstallation("PRODUCT_VERSION=3.4.567"))
            {
                // The lambda hands the action's Run method back without calling it, so Program.Run
                // can call it inside a prepared environment and return its result.
                Assert.Equal(ActionResult.Success, installation.Run(environment => new LogProductVersionAction(environment).Run));
                Assert.Contains("Installing product version is 3.4.567", installation.Log);
            }
        }

        [Fact]
        public void CheckUniversalCrtAsksWhenTheRuntimeIsMissingOnInstallAndUpgrade()
        {
            var currentDirectory = Environment.CurrentDirectory;
            // The install session queues Retry and then Cancel, so it expects the missing-runtime
            // question twice before UserExit. The upgrade session cancels at the first question.
            // The removal session sets REMOVE=ALL and queues no answer at all.
            using (var install = new TestInstallation().Answer(MessageResult.Retry, MessageResult.Cancel))
            using (var upgrade = new TestInstallation("REINSTALLMODE=vomus", "PREVIOUS_INSTALLED_VERSION=#16777216").Answer(MessageResult.Cancel))
            using (var delete = new TestInstallation("REMOVE=ALL"))
            {
                try
                {
                    // Mono's SystemDirectory is empty, so the action looks for the file in the current directory.
                    Environment.CurrentDirectory = install.Folder;
                    Assert.Equal(ActionResult.UserExit, install.Run(environment => new CheckUniversalCrtIsInstalledAction(environment).Run));
                    // Two matching lines, one for Retry and one for Cancel, show that Retry made
                    // the action check again and ask again.
                    Assert.Equal(2, install.Log.Split('\n').Count(line => line.StartsWith("User: The Universal C Runtime (ucrtbase.dll) is not installed.")));
                    Assert.Equal(ActionResult.UserExit, upgrade.Run(environment => new CheckUniversalCrtIsInstalledAction(environment).Run));
                    // Removal is expected to succeed even though the runtime is still missing.
                    Assert.Equal(ActionResult.Success, delete.Run(environment => new CheckUniversalCrtIsInstalledAction(environment).Run));

                    // The relative path puts the file into the current directory, which is
                    // install.Folder here. An empty file is enough for the check to pass.
                    File.WriteAllText("ucrtbase.dll", string.Empty);
                    // The answer queue of the install session is used up by now, so Success here
                    // also shows that no question was asked.
                    Assert.Equal(ActionResult.Success, install.Run(environment => new CheckUniversalCrtIsInstalledAction(environment).Run));
                }
                finally
                {
                    // The current directory is process-wide, and it must stop pointing into a
                    // fixture folder before the using scopes delete those folders.
                    Environment.CurrentDirectory = currentDirectory;
                }
            }
        }

        [Fact]
        public void DeleteDirDeletesTheFolderAndItsEmptyManufacturerParent()
        {
            using (var installation = new TestInstallation())
            {
                // The product folder holds a bin subfolder with a file, so its deletion has to be
                // recursive.
                var product = Path.Combine(installation.Folder, "DaldarioLab", "Product");
                // The second target's parent is expected to stay, even though it is left empty
                // after the second run.
                var otherFolder = Path.Combine(installation.Folder, "Other", "Product");
                Directory.CreateDirectory(Path.Combine(product, "bin"));
                File.WriteAllText(Path.Combine(product, "bin", "a.dll"), "a");
                Directory.CreateDirectory(otherFolder);

                // The action reads its target folder from CustomActionData, so the test sets that
                // property directly before each run.
                installation.Session["CustomActionData"] = product;
                Assert.Equal(ActionResult.Success, installation.Run(environment => new DeleteDirAction(environment).Run));
                installation.Session["CustomActionData"] = otherFolder;
                Assert.Equal(ActionResult.Success, installation.Run(environment => new DeleteDirAction(environment).Run));

                Assert.False(Directory.Exists(Path.Combine(installation.Folder, "DaldarioLab")));
                Assert.False(Directory.Exists(otherFolder));
                // Other survives while the first parent is gone, so the action does not remove
                // every parent it leaves empty.
                Assert.True(Directory.Exists(Path.Combine(installation.Folder, "Other")));
            }
        }

        [Fact]
        public void IsAdminConsoleStartedAsksWhileTheConsoleRuns()
        {
            // All three sessions pass the same mutex name, so their outcomes differ only by
            // whether the mutex is held and by the UI level.
            const string mutexName = "AdminConsoleTestMutex";
            using (var notRunning = new TestInstallation("ADMIN_CONSOLE_MUTEX_NAME=" + mutexName))
            using (var running = new TestInstallation("ADMIN_CONSOLE_MUTEX_NAME=" + mutexName, "ADMIN_CONSOLE_STARTED_ERROR_DLG_TEXT=Close the console").Answer(MessageResult.OK, MessageResult.Cancel))
            using (var silent = new TestInstallation("ADMIN_CONSOLE_MUTEX_NAME=" + mutexName, "UILevel=2"))
            {
                Assert.Equal(ActionResult.Success, notRunning.Run(environment => new IsAdminConsoleStartedAction(environment).Run));
                // Passing true creates the mutex and holds it until the end of the using block, so
                // the action sees the console as running.
                using (new Mutex(true, mutexName))
                {
                    // OK and then Cancel: the action asks again after OK while the mutex is still
                    // held, and Cancel ends the run with UserExit.
                    Assert.Equal(ActionResult.UserExit, running.Run(environment => new IsAdminConsoleStartedAction(environment).Run));
                    Assert.Equal(2, running.Log.Split('\n').Count(line => line.StartsWith("User: Close the console")));
                    // With UILevel=2 and no queued answers the action still returns UserExit.
                    Assert.Equal(ActionResult.UserExit, silent.RunWithoutProgressService(environment => new IsAdminConsoleStartedAction(environment).Run));
                }
            }
        }

        [Fact]
        public void SaveAggregatedActionPropertiesStoresThePasswordAndLogsItMasked()
        {
            using (var installation = new TestInstallation("SERVICE_ACCOUNT_DLG_USER_TYPE=UserAccount", "SERVICE_ACCOUNT_DLG_USER=CORP\\svc",
                "SERVICE_ACCOUNT_DLG_PASSWORD=Secret#1"))
            {
                // The service feature goes from Absent to Local, which is what makes
                // IsServiceInstalled come out true.
                installation.Session.Features.Add(new FeatureInfo(DemoSaveAggregatedActionPropertiesAction.ServiceFeature, InstallState.Absent, InstallState.Local));
                // SaveProperties runs the save action and then deserializes the XML it stored in
                // AGGREGATED_ACTION_PROPERTIES.
                var properties = installation.SaveProperties();
                Assert.Equal("Secret#1", properties.ServiceAccount.Password);
                Assert.Equal("CORP\\svc", properties.ServiceAccount.GetSamCompatibleName());
                Assert.Equal(installation.InstallDir, properties.InstallationPath);
                Assert.True(properties.IsServiceInstalled);
                Assert.True(Directory.Exists(properties.TempFolder));
                // The password is kept in full in the saved properties but appears only masked in
                // the log.
                Assert.Contains("<Password>********</Password>", installation.Log);
                Assert.DoesNotContain("Secret#1", installation.Log);
            }
        }

        [Fact]
        public void UnregisterSolvenoPluginRemovesOnlyThePluginKeyTree()
        {
            // The key is created in the 32-bit local machine view.
            const string productsPath = @"SOFTWARE\DaldarioLab\Components\34\Products";
            using (var installation = new TestInstallation())
            using (var products = RegistryHelper.OpenOrCreateSubKey(RegistryHelper.LocalMachine32, productsPath, true))
            {
                try
                {
                    // The plugin key has a nested subkey holding a value, so removing only an
                    // empty key would not pass this test.
                    products.CreateSubKey(@"DemoPlugin\Settings").SetValue("Enabled", 1);
                    products.CreateSubKey("OtherPlugin");

                    Assert.Equal(ActionResult.Success, installation.Run(environment => new DemoUnregisterPluginAction(environment).Run));

                    using (var productsAfter = RegistryHelper.LocalMachine32.OpenSubKey(productsPath))
                    {
                        // Mono keeps key names in lower case.
                        Assert.Equal(new[] { "otherplugin" }, productsAfter.GetSubKeyNames().Select(name => name.ToLowerInvariant()));
                    }
                }
                finally
                {
                    // Deletes the whole test tree from its top key under SOFTWARE, so the next run
                    // starts without leftover keys.
                    RegistryHelper.LocalMachine32.DeleteSubKeyTree(@"SOFTWARE\DaldarioLab");
                }
            }
        }
    }
}
