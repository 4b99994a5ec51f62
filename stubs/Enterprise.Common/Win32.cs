// Replacement of the maker's framework (Enterprise.Common.Helpers.Win32), with two host stand-ins behind it:
// - Windows logon (LogonUser and impersonation): accounts come from the setting LOGON_STANDIN_ACCOUNTS
//   ("DOMAIN\name=password;..."); a credential is valid when it matches one, and "impersonation" checks the
//   logon and then runs the call as this process.
// - LSA account rights: AddRights records the right for the account in the registry, under
//   HKEY_LOCAL_MACHINE\SOFTWARE\LsaStandIn\SeServiceLogonRight (one value per account).
// Neither is the Windows service it stands in for; see the README.
using System;
using System.Linq;
using System.Net;
using Microsoft.Win32;

namespace Enterprise.Common.Helpers.Win32
{
    using Enterprise.Common.Localizing;
    using Enterprise.Common.Logging;

    public static class LogonAsServiceHelper
    {
        public const string RightsKeyPath = @"SOFTWARE\LsaStandIn\SeServiceLogonRight";

        public static void AddRights(string samCompatibleAccountName)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RightsKeyPath))
            {
                key.SetValue(samCompatibleAccountName, 1, RegistryValueKind.DWord);
            }
        }
    }

    public static class Impersonator
    {
        public const string AccountsSetting = "LOGON_STANDIN_ACCOUNTS";

        /// <summary>
        /// Runs the call as the given account; empty credentials run it as the current one.
        /// </summary>
        public static T ExecuteWithImpersonationIfNeeded<T>(Func<T> func, Credentials credential, IResourceProvider resourceProvider)
        {
            string validationMessage;
            if (!credential.IsEmpty && !LogOn(credential.NetworkCredential, resourceProvider, out validationMessage))
            {
                throw new UnauthorizedAccessException(validationMessage);
            }

            return func();
        }

        public static bool IsCredentialValid(NetworkCredential credential, IResourceProvider resourceProvider, IComponentLogger logger, out string validationMessage)
        {
            var isValid = LogOn(credential, resourceProvider, out validationMessage);
            logger.WriteInformation($"Logon of {credential.Domain}\\{credential.UserName}: {(isValid ? "valid" : validationMessage)}");
            return isValid;
        }

        private static bool LogOn(NetworkCredential credential, IResourceProvider resourceProvider, out string validationMessage)
        {
            var accountName = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
            var isValid = (Environment.GetEnvironmentVariable(AccountsSetting) ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(account => account.Split(new[] { '=' }, 2))
                .Any(account => account.Length == 2 && account[0].EqualsIgnoreCase(accountName) && account[1] == credential.Password);
            validationMessage = isValid ? string.Empty : resourceProvider.GetString("Installer_InvalidCredentials");
            return isValid;
        }
    }
}
