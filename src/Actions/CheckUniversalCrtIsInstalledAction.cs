/*
 * Stops a fresh install or upgrade when ucrtbase.dll is missing from the Windows system directory;
 * other installation modes skip the check. The message is thrown as a HumanReadableException, so
 * the base class shows it word for word in its Abort/Retry/Ignore prompt, and Retry runs the check
 * again.
 */
using System;
using System.IO;
using Enterprise.Common;
using Enterprise.Common.Localizing;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.Actions
{
    public sealed class CheckUniversalCrtIsInstalledAction : EnterpriseActionBase
    {
        public CheckUniversalCrtIsInstalledAction(IInstallerEnvironment installerEnvironment)
            : base(installerEnvironment)
        {
        }

        protected override ActionResult ExecuteAction()
        {
            switch (GetInstallationMode())
            {
                case InstallationMode.Install:
                case InstallationMode.Upgrade:
                    string shouldBeUniversalCrtPath = Path.Combine(Environment.SystemDirectory, "ucrtbase.dll");

                    // Only the file's presence is tested. Throwing instead of returning Failure
                    // lets the base class log the error and offer the retry prompt.
                    if (!File.Exists(shouldBeUniversalCrtPath))
                    {
                        var humanReadableMessage = EnterpriseResourcesStringsResourceProviderHelper.GetString_InstallerAction_UcrtUpdateNotInstalled(InstallerEnvironment.ResourceProvider);
                        throw new HumanReadableException(humanReadableMessage);
                    }

                    break;
            }

            return ActionResult.Success;
        }
    }
}
