/*
 * At commit of any run other than a removal, copies the installer's log file into a logs folder
 * under the installation path.
 */
using System.IO;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps {
	public sealed class CopyInstallationLogActionStep<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		public override bool ShouldExecute {
			get {
				return !IsDelete;
			}
		}

		public override void CommitAction() {
			string installationLogFilePath = InstallationLogFilePath;
			// A missing log file, including a null or empty path, makes this a no-op rather than
			// an error.
			if (!File.Exists(installationLogFilePath)) {
				return;
			}

			string logsDirectoryPath = Path.Combine(InstallDir, "logs");
			if (!Directory.Exists(logsDirectoryPath)) {
				Directory.CreateDirectory(logsDirectoryPath);
			}

			string logFileName = Path.GetFileName(installationLogFilePath);
			// Overwrite is true, so a later repair or upgrade replaces an earlier copy that has
			// the same file name.
			File.Copy(installationLogFilePath, Path.Combine(logsDirectoryPath, logFileName), true);
		}

		private string InstallDir {
			get { return Properties.InstallationPath; }
		}

		private string InstallationLogFilePath {
			get { return Properties.InstallationLogFilePath; }
		}
	}
}
