/*
 * Opens an Active Directory object picker and stores the chosen user's principal name as the SQL
 * account from the UI; the action always returns Success.
 */
using Enterprise.Common.Interop;
using Enterprise.Common.Ui;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
	public sealed class SelectSqlAccountUserAction : EnterpriseActionBase
	{
		public SelectSqlAccountUserAction(IInstallerEnvironment installerEnvironment)
			: base(installerEnvironment)
		{ }

		protected override ActionResult ExecuteAction()
		{
			var adObjectPicker = new AdObjectPicker();

			SelectActiveDirectoryObjectHelper.SelectUser(
				adObjectPicker,
				(user) => SessionManager.SqlAccountFromUi = user.UserPrincipalName,
				Constants.MsiProcessName,
				SessionManager.ProductName);
			return ActionResult.Success;
		}
	}
}
