/*
 * Shows a form listing the SQL Server instances found by SqlHelper and writes the chosen one to
 * the session's SQL server name, as server or server\instance; for example, server DB01 with
 * instance SALES becomes DB01\SALES.
 */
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
				Constants.MsiProcessName, SessionManager.ProductName,
				(owner) =>
				{
					var form = new SelectSqlServerForm(new UiResourceManager(InstallerEnvironment.Session),
						SqlHelper.GetSqlServers());
					// A default instance has an empty instance name and is stored as the server name alone.
					form.RetrieveServer((server) =>
						SessionManager.SqlServerName = string.IsNullOrEmpty(server.InstanceName) ? server.ServerName : server.ServerName + "\\" + server.InstanceName, owner);
					return form;
                });
			return ActionResult.Success;
		}
	}
}
