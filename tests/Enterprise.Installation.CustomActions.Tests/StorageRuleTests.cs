/*
 * Tests file and registry storage helpers: BackedUpFilesHolder moving a folder into a backup and
 * back, FileUtils.MoveDirectoryRecursive under its two error policies, RegistrySerializer saving
 * and restoring a key tree, and the configuration manager's fallback to a new subset. File
 * fixtures are made with DeferredActionTests.CreateFile inside each TestInstallation folder, which
 * is deleted on dispose. The registry test works in the 32-bit local machine view.
 */
using System;
using System.IO;
using System.Linq;
using Enterprise.Common.Helpers;
using Enterprise.Common.Logging;
using Enterprise.Common.RegistryTools;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Installation.CustomActions.FileTools;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Enterprise.Installation.CustomActions.Tests
{
    public class StorageRuleTests
    {
        [Fact]
        public void BackedUpFilesHolderMovesANestedFolderAwayAndBackAndDeletesTheBackupOnDispose()
        {
            using (var installation = new TestInstallation())
            {
                var folder = Path.Combine(installation.Folder, "bases");
                var backup = Path.Combine(installation.Folder, "backup");
                var nested = DeferredActionTests.CreateFile(folder, "a", "b", "nested.dat");
                // CreateFile joins the parts into a path under the folder, and the read after
                // restore shows that it writes "data".
                var readOnly = DeferredActionTests.CreateFile(folder, "readonly.dat");
                // The read-only attribute checks that both the move and the restore cope with
                // read-only files.
                File.SetAttributes(readOnly, FileAttributes.ReadOnly);

                using (var holder = new BackedUpFilesHolder(backup, new EmptyComponentLogger(), "test"))
                {
                    // The folder itself disappears, and the nested file keeps its relative path
                    // a\b inside the backup.
                    holder.DeleteWithBackupFolderRecursively(folder);
                    Assert.False(Directory.Exists(folder));
                    Assert.True(File.Exists(Path.Combine(backup, "a", "b", "nested.dat")));

                    // Restoring brings the contents back and removes the backup folder as well.
                    holder.RestoreFolderRecursively(folder);
                    Assert.Equal("data", File.ReadAllText(nested));
                    Assert.True(File.Exists(readOnly));
                    Assert.False(Directory.Exists(backup));

                    // This deletes the folder with a backup once more and leaves the holder
                    // undisposed, so the check after the block shows that Dispose removes the
                    // backup.
                    holder.DeleteWithBackupFolderRecursively(folder);
                }

                Assert.False(Directory.Exists(backup));
            }
        }

        [Fact]
        public void MoveDirectoryRecursiveThrowsOrGoesOnAsThePolicySays()
        {
            using (var installation = new TestInstallation())
            {
                var source = Path.Combine(installation.Folder, "source");
                var destination = Path.Combine(installation.Folder, "destination");
                // taken.dat exists in both folders, so moving it collides, while sub\free.dat has
                // nowhere to collide.
                DeferredActionTests.CreateFile(source, "taken.dat");
                DeferredActionTests.CreateFile(source, "sub", "free.dat");
                DeferredActionTests.CreateFile(destination, "taken.dat");

                // Under the Throw policy the collision raises IOException.
                Assert.Throws<IOException>(() => FileUtils.MoveDirectoryRecursive(new DirectoryInfo(source), new DirectoryInfo(destination), new EmptyComponentLogger(),
                    FileOperationExceptionHandlingPolicy.Throw));
                // Under the Ignore policy the move goes on past the collision.
                FileUtils.MoveDirectoryRecursive(new DirectoryInfo(source), new DirectoryInfo(destination), new EmptyComponentLogger(), FileOperationExceptionHandlingPolicy.Ignore);

                Assert.True(File.Exists(Path.Combine(destination, "sub", "free.dat")));
                // Only the colliding file is left in the source, so the emptied sub folder was
                // removed from it.
                Assert.Equal(new[] { Path.Combine(source, "taken.dat") }, Directory.GetFileSystemEntries(source));
            }
        }

        [Fact]
        public void RegistrySerializerRestoresTheSavedTree()
        {
            const string path = @"SOFTWARE\RegistrySerializerTest";
            var root = RegistryHelper.LocalMachine32;
            // Passing false means no exception if the key is missing, which clears leftovers from
            // an earlier run.
            root.DeleteSubKeyTree(path, false);
            using (var key = root.CreateSubKey(path))
            using (var subKey = key.CreateSubKey(@"sub\deeper"))
            {
                key.SetValue("text", "a [b]");
                // A DWord stores -5 as a 32-bit int and a QWord stores the long, which the reads
                // below expect back unchanged.
                key.SetValue("number", -5, RegistryValueKind.DWord);
                key.SetValue("big", long.MaxValue, RegistryValueKind.QWord);
                subKey.SetValue("lines", new[] { "x", "y" }, RegistryValueKind.MultiString);
                subKey.SetValue("bytes", new byte[] { 0, 255 }, RegistryValueKind.Binary);
            }

            var serializer = new RegistrySerializer(new Enterprise.Common.XmlSerialization.StoredXmlSerializersProvider("StoredSerializers"));
            var saved = serializer.SerializeRegistry(path, root);
            // The key is recreated with an extra value before the restore. Its absence afterwards
            // shows that the restore replaces the key rather than merging into it.
            root.DeleteSubKeyTree(path);
            root.CreateSubKey(path).SetValue("added", "later");
            serializer.RestoreRegistry(path, saved, root);

            using (var key = root.OpenSubKey(path))
            using (var subKey = key.OpenSubKey(@"sub\deeper"))
            {
                Assert.Equal(new[] { "big", "number", "text" }, key.GetValueNames().OrderBy(name => name));
                Assert.Equal("a [b]", key.GetValue("text"));
                Assert.Equal(-5, key.GetValue("number"));
                Assert.Equal(long.MaxValue, key.GetValue("big"));
                Assert.Equal(new[] { "x", "y" }, subKey.GetValue("lines"));
                Assert.Equal(new byte[] { 0, 255 }, subKey.GetValue("bytes"));
            }

            // Restoring a snapshot taken from a missing key deletes the target key.
            serializer.RestoreRegistry(path, serializer.SerializeRegistry(@"SOFTWARE\RegistrySerializerTestMissing", root), root);
            Assert.Null(root.OpenSubKey(path));
        }

        [Fact]
        public void ConfigurationGivesANewSubsetWhenItIsMissingOrCorrupted()
        {
            using (var installation = new TestInstallation())
            {
                installation.Run(environment => () =>
                {
                    // The configuration manager is rooted at the installation folder, where no
                    // configuration file exists yet.
                    var configuration = environment.CreateConfigurationManager(installation.InstallDir);
                    // A missing file yields a new subset whose identifier is Guid.Empty.
                    Assert.Equal(Guid.Empty, configuration.Load<IInstallationIdentitySubset>().InstallationIdentifier);

                    var file = DeferredActionTests.CreateFile(installation.InstallDir, "Configuration", "InstallationIdentitySubset.xml");
                    // Truncated XML makes the load fall back to a new subset and log the corrupted
                    // text.
                    File.WriteAllText(file, "<InstallationIdentitySubset><Installation");
                    Assert.Equal(Guid.Empty, configuration.Load<IInstallationIdentitySubset>().InstallationIdentifier);
                    return ActionResult.Success;
                });

                Assert.Contains("Configuration is corrupted. Configuration: <InstallationIdentitySubset><Installation", installation.Log);
            }
        }
    }
}
