/*
 * Removes the registry subtree of the plugin named by the subclass. It is found under the plugins
 * key in the 32-bit view of the local machine hive, which is opened writable and disposed
 * afterwards.
 */
using Enterprise.Common;
using Enterprise.Common.Helpers;
using Enterprise.Installation.CustomActions.ActionSteps;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public abstract class UnregisterSolvenoPluginActionBase : EnterpriseActionBase
	{
		protected UnregisterSolvenoPluginActionBase(IInstallerEnvironment installerEnvironment) : base(installerEnvironment)
		{
		}

		protected override ActionResult ExecuteAction()
		{
			using (var pluginsKey = RegistryHelper.LocalMachine32.OpenSubKey(SolvenoRegistryKeys.PluginsPath, true))
			{
				SafeRegistryKeyTreeDeleter.Delete(pluginsKey, SolvenoPluginName);
			}

			return ActionResult.Success;
		}

		protected abstract string SolvenoPluginName { get; }
	}
}
