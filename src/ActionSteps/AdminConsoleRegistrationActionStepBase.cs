/*
 * Writes a set of MMC snap-in registration values under InstallationRegistryPath on the root key a
 * subclass supplies, and undoes them on rollback. On any run other than a fresh install, the
 * existing key is first serialized into Properties.PreviousProductRegistryEntries so that a
 * rollback can restore it. On a fresh install, rollback deletes the whole key tree instead.
 * Subclasses supply the path, display names, assembly name and root key, and can change the string
 * values by overriding GetStringRegistryEntries.
 */
using Enterprise.Common.Helpers;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Enterprise.Common.RegistryTools;using System.Collections.Generic;
using System.Linq;

namespace Enterprise.Installation.CustomActions.ActionSteps {

	public abstract class AdminConsoleRegistrationActionStepBase<TInstallerEnvironment, TProperties>
		: AggregatedActionStepBase<TInstallerEnvironment, TProperties>
		where TInstallerEnvironment : IInstallerEnvironment
		where TProperties : CommonActionProperties {

		protected abstract string InstallationRegistryPath { get; }
		protected abstract string Type { get; }
		protected abstract string MmcConsoleName { get; }
		protected abstract string MmcConsoleDescription { get; }
		protected abstract string ManufacturerForAdminConsole { get; }
		protected abstract string AssemblyName { get; }
		protected abstract RegistryKey LocalMachineKey { get; }

		/// <summary>
		/// Runs for install, upgrade, repair and patch installation; of these, only a fresh install
		/// skips the backup in ExecuteAction.
		/// </summary>
		public override bool ShouldExecute {
			get { return IsInstallOrUpgradeOrRepair || Properties.InstallationMode == InstallationMode.InstallPatch; }
		}

		public override ActionResult ExecuteAction() {
			// The backup has to be taken before SetRegistryValues overwrites the key, or a
			// rollback would restore the new values instead of the previous ones.
			if (IsInstall == false) {
				BackupRegistryEntries();
			}

			RegistryValueElement.SetRegistryValues(LocalMachineKey, GenerateRegisterValueElementList());
			return ActionResult.Success;
		}

		public override void RollbackAction() {
			if (IsInstall) {
				// Error while performing Install (no rollback required for an upgrade)
				SafeRegistryKeyTreeDeleter.Delete(LocalMachineKey, InstallationRegistryPath);
			} else {
				// Restore previous registry entries
				RestoreRegistryEntries();
			}
		}

		/// <summary>
		/// Each pair becomes a string value directly under InstallationRegistryPath. The four
		/// indirect entries are "@" followed by the installation path joined with a resource
		/// reference through CombineRegistryPaths.
		/// </summary>
		protected virtual Dictionary<string, string> GetStringRegistryEntries() {
			string installPath = ActionStepEnvironment.Properties.InstallationPath;

			return new Dictionary<string, string> {
				{"Type", Type },
				{"ApplicationBase", installPath },
				{"NameString", MmcConsoleName },
				{"Version", ActionStepEnvironment.Properties.InstallingVersion.ToString() },
				{"Description", MmcConsoleDescription },
				{"Provider", ManufacturerForAdminConsole },

				{"ModuleName", AssemblyName + ".dll" },
				{"AssemblyName", AssemblyName },
				{"RuntimeVersion", "v2.0.50727" },
				{"HelpTopic", string.Empty },
				{"FxVersion", "3.0.0.0" },
				{"About", @"{00000000-0000-0000-0000-000000000000}" },
				{"IconIndirect", "@" + RegistryPathExtensions.CombineRegistryPaths(installPath, AssemblyName + @".dll,-32512") },
				{"LargeFolderBitmapIndirect", "@" + RegistryPathExtensions.CombineRegistryPaths(installPath, @"NativeResources.dll,-2") },
				{"SmallFolderBitmapIndirect", "@" + RegistryPathExtensions.CombineRegistryPaths(installPath, @"NativeResources.dll,-1") },
				{"SmallSelectedFolderBitmapIndirect", "@" + RegistryPathExtensions.CombineRegistryPaths(installPath, @"NativeResources.dll,-1") },
			};
		}

		/// <summary>
		/// The serialized key is kept only in Properties, so RestoreRegistryEntries depends on that
		/// property still holding it when rollback runs.
		/// </summary>
		private void BackupRegistryEntries() {
			var serializer = new RegistrySerializer(InstallerEnvironment.XmlSerializerProvider);
			Properties.PreviousProductRegistryEntries = serializer.SerializeRegistry(InstallationRegistryPath, LocalMachineKey);
		}

		private void RestoreRegistryEntries() {
			var serializer = new RegistrySerializer(InstallerEnvironment.XmlSerializerProvider);
			serializer.RestoreRegistry(InstallationRegistryPath, Properties.PreviousProductRegistryEntries, LocalMachineKey);
		}

		/// <summary>
		/// Builds the full write list: one string value per dictionary entry, then entries with an
		/// empty name and empty value at the Standalone and NodeTypes subkey paths, then
		/// UseCustomHelp as DWORD 1.
		/// </summary>
		private IEnumerable<RegistryValueElement> GenerateRegisterValueElementList() {
			return GetStringRegistryEntries()
				.Select(registryValue => new
						RegistryValueElement(InstallationRegistryPath, registryValue.Key, registryValue.Value, RegistryValueKind.String))
				.Concat(new[] {
					new RegistryValueElement(RegistryPathExtensions.CombineRegistryPaths(InstallationRegistryPath, "Standalone"),
						string.Empty, string.Empty, RegistryValueKind.String),
					new RegistryValueElement(RegistryPathExtensions.CombineRegistryPaths(InstallationRegistryPath, "NodeTypes"),
						string.Empty, string.Empty, RegistryValueKind.String),
					new RegistryValueElement(InstallationRegistryPath, "UseCustomHelp", 1, RegistryValueKind.DWord),
				});
		}
	}
}
