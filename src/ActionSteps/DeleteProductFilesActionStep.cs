/*
 * Removes a fixed list of files from the installation folder by moving them into a DeletedFiles
 * folder under the temp folder instead of deleting them. Rollback moves them back, and commit
 * deletes that folder with everything in it. Initialize creates the folder and must run before
 * execute, rollback or commit.
 */
using System.IO;
using Microsoft.Deployment.WindowsInstaller;


namespace Enterprise.Installation.CustomActions.ActionSteps {
	public abstract class DeleteProductFilesActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {
		private string _tempDirectory;
		private readonly string[] _deletingFiles;
		
		protected DeleteProductFilesActionStep(string[] deletingFiles) {
			_deletingFiles = deletingFiles;
		}

		public override ActionResult ExecuteAction() {
			foreach (var deletingFile in _deletingFiles) {
				// Files that are not present are skipped, so a list entry missing from this
				// installation does not fail the step.
				MoveFileIfExists(GetProductPath(deletingFile), GetBackupPath(deletingFile));
			}
			return ActionResult.Success;
		}

		public override void RollbackAction() {
			// Reverses the move for each name; a file that was absent at execute has no backup and
			// is skipped here too.
			foreach (var deletingFile in _deletingFiles) {
				MoveFileIfExists(GetBackupPath(deletingFile), GetProductPath(deletingFile));
			}
		}

		public override void CommitAction() {
			Directory.Delete(_tempDirectory, true);
		}

		public override void Initialize(AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> environment) {
			base.Initialize(environment);
			// The same fixed folder is used on every run.
			_tempDirectory = Path.Combine(Properties.TempFolder, "DeletedFiles" + Path.DirectorySeparatorChar);
			Directory.CreateDirectory(_tempDirectory);
		}

		private static void MoveFileIfExists(string sourceFile, string destinationFile) {
			if (!File.Exists(sourceFile)) {
				return;
			}
			File.Move(sourceFile, destinationFile);
		}

		private string GetBackupPath(string fileName) {
			return Path.Combine(_tempDirectory, fileName);
		}

		private string GetProductPath(string fileName) {
			return Path.Combine(ActionStepEnvironment.Properties.InstallationPath, fileName);
		}
	}
}
