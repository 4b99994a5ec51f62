/*
 * On an upgrade or repair that includes the service, deletes a folder under the data path and
 * keeps a backup under the temp folder. Initialize derives both paths from the relative path given
 * to the constructor. ExecuteAction moves the folder into the backup, RollbackAction restores it,
 * and CommitAction disposes the backup holder. Initialize must run before the other three methods,
 * because the holder and the folder path are only set there.
 */
using System.IO;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Enterprise.Installation.CustomActions.FileTools;
using Enterprise.Resources.Strings;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {
	public sealed class DeleteBasesFolderOnUpgradeOrRepairActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {
		private BackedUpFilesHolder _backedUpFilesHolder;
		private string _basesFolderPath;

		private readonly string _basesRelativePath;

		public DeleteBasesFolderOnUpgradeOrRepairActionStep(string basesRelativePath) {
			_basesRelativePath = basesRelativePath;
		}

		public override bool ShouldExecute {
			get { return (IsUpgrade || IsRepair) && IsServiceInstalling; }
		}

		public override void Initialize(AggregatedActionStepEnvironment<TInstallerEnvironment, TProperties> environment)
		{
			base.Initialize(environment);

			// A fixed name keeps the backup where the rollback and commit runs look, and apart from other such steps.
			string backupFolderPath = Path.Combine(Properties.TempFolder, "DeletedBases_" + _basesRelativePath);
			_backedUpFilesHolder = new BackedUpFilesHolder(backupFolderPath, InstallerEnvironment.Logger, "DeleteBasesFolderOnUpgradeOrRepairActionStep");
			_basesFolderPath = Path.Combine(Properties.DataPath, _basesRelativePath);
		}

		public override ActionResult ExecuteAction() {
			// A file-blocked failure during the delete is rethrown as an IOException with a
			// localized message, and the original exception is kept as the inner exception.
			ExceptionHandling.SafeHandleFileBlockedError(
				DeleteWithBackup,
				ioException =>
					{
						throw new IOException(ResourceProvider.GetString_Installer_NotAbleToDeleteAvBasesFolder(), ioException);
					});

			return ActionResult.Success;
		}

		public override void RollbackAction() {
			// The folder is restored before the holder is disposed, because the holder still owns
			// the backup copy.
			_backedUpFilesHolder.RestoreFolderRecursively(_basesFolderPath);
			_backedUpFilesHolder.Dispose();
		}

		public override void CommitAction()
		{
			// A blocked file while the backup holder is disposed is ignored, so commit does not
			// fail over it.
			ExceptionHandling.IgnoreFileBlockedError(() => _backedUpFilesHolder.Dispose());
		}

		private void DeleteWithBackup() {
			_backedUpFilesHolder.DeleteWithBackupFolderRecursively(_basesFolderPath);
		}
	}
}
