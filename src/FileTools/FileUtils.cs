/*
 * Provides file operations for the installer that clear attributes before deleting.
 * MoveDirectoryRecursive walks the source bottom-up, copying each file to the matching destination
 * path and deleting the original. It then removes each source directory once no subdirectory
 * remains. Every operation goes through ExecuteAction, where the
 * FileOperationExceptionHandlingPolicy decides whether a failure stops the caller or is skipped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Enterprise.Common;
using Enterprise.Common.Logging;
using JetBrains.Annotations;

namespace Enterprise.Installation.CustomActions.FileTools
{
	public static class FileUtils
	{
		public static void DeleteForce([NotNull] string fileName, FileOperationExceptionHandlingPolicy fileOperationExceptionHandlingPolicy)
		{
			ExecuteAction(() =>
			{
				// Attribute changes use Ignore, so a failure there does not stop the delete
				// attempt. Only the deletion itself follows the caller's policy.
				MakeFileWritable(fileName, FileOperationExceptionHandlingPolicy.Ignore);
				File.Delete(fileName);
			}, fileOperationExceptionHandlingPolicy);
		}

		public static void MoveDirectoryRecursive(DirectoryInfo source, DirectoryInfo destination, IComponentLogger logger, FileOperationExceptionHandlingPolicy fileOperationExceptionHandlingPolicy)
		{
			MoveDirectoryRecursive(source, destination, logger, fileOperationExceptionHandlingPolicy, new BottomUpRecursiveFileSystemEnumerator());
		}

		public static void MoveDirectoryRecursive(DirectoryInfo source, DirectoryInfo destination, IComponentLogger logger, FileOperationExceptionHandlingPolicy fileOperationExceptionHandlingPolicy, IFileSystemEnumerator fileSystemEnumerator)
		{
			foreach (var fileSystemInfo in fileSystemEnumerator.EnumerateFileSystem(source))
			{
				// Clearing ReadOnly first is what lets the later delete succeed. This step uses
				// the plain policy, so its failures are not logged by the handler below.
				MakeWritable(fileSystemInfo, fileOperationExceptionHandlingPolicy);

				ExecuteAction(() =>
				{
					// Both roots end with a separator so that "C:\A" does not match the prefix of
					// "C:\AB"; for example "C:\A\x.txt" moved to "C:\B" becomes "C:\B\x.txt". A directory's
					// own path gets one too, so that the root "C:\A" itself becomes "C:\B\".
					var destinationPath = (fileSystemInfo is DirectoryInfo ? GetDirectoryNameEndingWithSeparator(fileSystemInfo.FullName) : fileSystemInfo.FullName).Replace(GetDirectoryNameEndingWithSeparator(source.FullName), GetDirectoryNameEndingWithSeparator(destination.FullName));
					
					if (fileSystemInfo is DirectoryInfo)
					{
						DirectoryInfo directoryInfo = fileSystemInfo as DirectoryInfo;
						Directory.CreateDirectory(destinationPath);

						// Because of the bottom-up order, the subdirectories are already gone. An
						// excluded subdirectory keeps its parent, and leftover files make
						// Delete(false) throw, which goes to the handler.
						if (!directoryInfo.GetDirectories().Any())
						{
							directoryInfo.Delete(false);
						}

						return;
					}

					if (fileSystemInfo is FileInfo)
					{
						FileInfo fileInfo = fileSystemInfo as FileInfo;
						Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
						// CopyTo without overwrite throws if the destination file already exists,
						// which leaves the source file in place and goes to the handler.
						fileInfo.CopyTo(destinationPath);
						DeleteForce(fileSystemInfo.FullName, fileOperationExceptionHandlingPolicy);
						return;
					}

					throw new InvalidOperationException("Unknown FileSystemInfo: " + fileSystemInfo);
				},
				exception =>
				{
					// The handler logs the failing path and the exception, and then returns the
					// caller's policy unchanged.
					logger.WriteError("Error when processing file: " + fileSystemInfo.FullName);
					logger.WriteException(exception);
					return fileOperationExceptionHandlingPolicy;
				});
			}
		}

		public static string GetUniqueTempDirectory()
		{
			// GetRandomFileName supplies a random name, so the directory is unique under the
			// user's temp path.
			var result = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(result);
			return result;
		}

		private static void MakeFileWritable(string fileName, FileOperationExceptionHandlingPolicy fileOperationExceptionHandlingPolicy)
		{
			MakeWritable(new FileInfo(fileName), fileOperationExceptionHandlingPolicy);
		}

		private static void MakeWritable(FileSystemInfo fileSystemInfo, FileOperationExceptionHandlingPolicy fileOperationExceptionHandlingPolicy)
		{
			if (!fileSystemInfo.Exists)
			{
				return;
			}

			ExecuteAction(() => { fileSystemInfo.Attributes = FileAttributes.Normal; }, fileOperationExceptionHandlingPolicy);
		}

		private static string GetDirectoryNameEndingWithSeparator(string directoryName)
		{
			// "C:\A" becomes "C:\A\", and "C:\A\" is returned unchanged.
			return directoryName.EndsWith(Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture)) ? directoryName : directoryName + Path.DirectorySeparatorChar;
		}

		private static void ExecuteAction(Action action, FileOperationExceptionHandlingPolicy fileOperationExceptionHandlingPolicy)
		{
			// Adapts a fixed policy into a handler that ignores which exception occurred.
			ExecuteAction(action, _ => fileOperationExceptionHandlingPolicy);
		}

		/// <summary>
		/// Only Throw propagates; any other policy swallows the exception and moves on.
		/// </summary>
		private static void ExecuteAction(Action action, Func<Exception, FileOperationExceptionHandlingPolicy> exceptionHandler)
		{
			try
			{
				action();
			}
			catch (Exception exception)
			{
				var exceptionHandlingPolicy = exceptionHandler(exception);

				if (exceptionHandlingPolicy == FileOperationExceptionHandlingPolicy.Throw)
				{
					throw;
				}
			}
		}
	}
}
