/*
 * Deletes the directory whose path arrives in CustomActionData, then removes its parent too if
 * that parent is named after the manufacturer and is now empty. The action runs in SkipErrors
 * mode, so any exception it throws becomes Success and never blocks the installation.
 */
using System.IO;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	using Enterprise.Common.Localizing;

	public sealed class DeleteDirAction : EnterpriseActionBase
	{
		public DeleteDirAction(IInstallerEnvironment installerEnvironment)
			: base(installerEnvironment, ErrorHandlingMode.SkipErrors)
		{
		}

		protected override ActionResult ExecuteAction()
		{
			var directoryName = SessionManager.CustomActionData;

			if (Directory.Exists(directoryName))
			{
				Directory.Delete(directoryName, true);
			}

			// Runs even if the directory was already missing. A leftover manufacturer folder from
			// an earlier removal is still cleaned up.
			DeleteManufacturerDirectoryIfEmpty(Directory.GetParent(directoryName));
			return ActionResult.Success;
		}

		private void DeleteManufacturerDirectoryIfEmpty(DirectoryInfo directoryInfo)
		{
			// Both conditions must hold: the name must exactly equal the invariant manufacturer
			// string, and the folder must have no files and no subdirectories.
			if (directoryInfo.Name == EnterpriseResourcesBrandInvariantResourceProviderHelper.GetString_Installer_Manufacturer(InstallerEnvironment.InvariantResourceProvider) && directoryInfo.GetFiles().Length == 0 && directoryInfo.GetDirectories().Length == 0)
			{
				try
				{
					directoryInfo.Delete();
				}
				catch (IOException)
				{
				}
			}
		}
	}
}
