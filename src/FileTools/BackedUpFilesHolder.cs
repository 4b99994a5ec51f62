/*
 * Moves a folder into one fixed backup path and back, and logs each step prefixed with the owner
 * name. Both moves use the Throw policy, so a failed move reaches the caller as an exception.
 * Dispose deletes whatever is still at the backup path, so any restore has to happen before the
 * holder is disposed.
 */
using System;
using System.IO;
using Enterprise.Common.Logging;

namespace Enterprise.Installation.CustomActions.FileTools
{
	/// <summary>
	/// Deletes a folder by moving it into a backup folder, from which it can be restored; disposing deletes the
	/// backup.
	/// </summary>
	public sealed class BackedUpFilesHolder : IDisposable
	{
		private readonly string _backupFolderPath;
		private readonly IComponentLogger _logger;
		private readonly string _ownerName;

		public BackedUpFilesHolder(string backupFolderPath, IComponentLogger logger, string ownerName)
		{
			_backupFolderPath = backupFolderPath;
			_logger = logger;
			_ownerName = ownerName;
		}

		public void DeleteWithBackupFolderRecursively(string folderPath)
		{
			_logger.WriteInformation($"{_ownerName}: moving {folderPath} to the backup {_backupFolderPath}");
			FileUtils.MoveDirectoryRecursive(new DirectoryInfo(folderPath), new DirectoryInfo(_backupFolderPath), _logger, FileOperationExceptionHandlingPolicy.Throw);
		}

		public void RestoreFolderRecursively(string folderPath)
		{
			_logger.WriteInformation($"{_ownerName}: restoring {folderPath} from the backup {_backupFolderPath}");
			FileUtils.MoveDirectoryRecursive(new DirectoryInfo(_backupFolderPath), new DirectoryInfo(folderPath), _logger, FileOperationExceptionHandlingPolicy.Throw);
		}

		public void Dispose()
		{
			if (Directory.Exists(_backupFolderPath))
			{
				_logger.WriteInformation($"{_ownerName}: deleting the backup {_backupFolderPath}");
				// Deletes the backup with all of its contents. Because of the existence check, a
				// second Dispose does nothing.
				Directory.Delete(_backupFolderPath, true);
			}
		}
	}
}
