/*
 * On any run other than a fresh install, walks the installation folder and all its subfolders. It
 * fails the step if any file there cannot be opened exclusively after repeated tries.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public sealed class CheckFilesLockActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		public override bool ShouldExecute {
			get { return IsInstall == false; }
		}

		public override ActionResult ExecuteAction() {
			RecursiveFileCheck(Properties.InstallationPath);
			return ActionResult.Success;
		}

		private static void RecursiveFileCheck(string path) {
			// Files in the current folder are checked before its subfolders, so the walk is
			// depth-first.
			foreach (string file in Directory.GetFiles(path)) {
				CheckFileIsLocked(file);
			}

			foreach (string directory in Directory.GetDirectories(path)) {
				RecursiveFileCheck(directory);
			}
		}

		/// <summary>
		/// Makes up to 10 exclusive-open attempts, sleeping 5 seconds after each IOException. A
		/// file held by another process therefore delays the step by about 50 seconds before the
		/// ApplicationException names it. A successful open returns at once, and the using block
		/// closes the handle.
		/// </summary>
		private static void CheckFileIsLocked(string fileName) {
			int retryCount = 0;
			do {
				try {
					using (new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
						return;
					}
				}
				catch (IOException) {// could not open an exclusive file handle
					Thread.Sleep(TimeSpan.FromSeconds(5));
				}
			} while (++retryCount < 10);

			throw new ApplicationException("File " + fileName + " is locked.");
		}
	}
}
