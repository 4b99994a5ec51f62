using Enterprise.Common.Ui;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public sealed class SelectSqlServerAction : EnterpriseActionBase
	{
		public SelectSqlServerAction(IInstallerEnvironment installerEnvironment)
			: base(installerEnvironment)
		{

		}
		protected override ActionResult ExecuteAction()
		{
			FormHelper.Show<SelectSqlServerForm>(
				"msiexec", SessionManager.ProductName,
				(owner) =>
				{
					var formResult = new SelectSqlServerForm(new UiResourceManager(InstallerEnvironment.Session),
						SqlHelper.GetSqlServers());
					// The stored name is always "server\instance", so an empty instance name still
					// leaves a trailing backslash.
					formResult.RetrieveServer((server) =>
						SessionManager.SqlServerName = server.ServerName + "\\" + server.InstanceName, owner);
					return formResult;
                });
			return ActionResult.Success;
		}
	}
}
