// Replacement of the maker's framework (Enterprise.Common.Localizing, Enterprise.Resources.*): the resource
// provider over the English strings in Resources/Strings.resx, and its factory. See the README.
using System;
using System.Globalization;
using System.Resources;

namespace Enterprise.Common.Localizing
{
    public interface IResourceProvider
    {
        /// <summary>
        /// Returns the string of that name in the provider's culture.
        /// </summary>
        string GetString(string name);
    }

    public interface IResourceProviderFactory
    {
        IResourceProvider CreateResourceProvider(CultureInfo culture);
    }

    public static class EnterpriseResourcesStringsResourceProviderHelper
    {
        public static string GetString_ActionStep_CompletedWithError(this IResourceProvider resourceProvider, string stepName)
        {
            return resourceProvider.Format("ActionStep_CompletedWithError", stepName);
        }

        public static string GetString_ActionStep_CompletedWithSpecifiedError(this IResourceProvider resourceProvider, string additionalInfo, string stepName)
        {
            return resourceProvider.Format("ActionStep_CompletedWithSpecifiedError", additionalInfo, stepName);
        }

        public static string GetString_InstallationActionStep_StartThirdPartyServiceTemplate(this IResourceProvider resourceProvider, string serviceName)
        {
            return resourceProvider.Format("InstallationActionStep_StartThirdPartyServiceTemplate", serviceName);
        }

        public static string GetString_InstallationActionStep_StopThirdPartyServiceTemplate(this IResourceProvider resourceProvider, string serviceName)
        {
            return resourceProvider.Format("InstallationActionStep_StopThirdPartyServiceTemplate", serviceName);
        }

        public static string GetString_Installation_AccountShouldHaveSpecifiedPermissionForObject(this IResourceProvider resourceProvider, string forObject, string permissionName)
        {
            return resourceProvider.Format("Installation_AccountShouldHaveSpecifiedPermissionForObject", forObject, permissionName);
        }

        public static string GetString_Installation_CannotAddLocalSystemIntoProductAdministrationGroup(this IResourceProvider resourceProvider, string groupName)
        {
            return resourceProvider.Format("Installation_CannotAddLocalSystemIntoProductAdministrationGroup", groupName);
        }

        public static string GetString_Installation_GroupHasNotAppearedInGlobalCatalog(this IResourceProvider resourceProvider, string groupName)
        {
            return resourceProvider.Format("Installation_GroupHasNotAppearedInGlobalCatalog", groupName);
        }

        public static string GetString_Installation_GroupsCreactionActionStep(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installation_GroupsCreactionActionStep");
        }

        public static string GetString_Installation_OldDbVersionFoundDuringInstallation(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installation_OldDbVersionFoundDuringInstallation");
        }

        public static string GetString_InstallerAction_CheckServicePortIsFree(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("InstallerAction_CheckServicePortIsFree");
        }

        public static string GetString_InstallerAction_ServicePortIsOccupied(this IResourceProvider resourceProvider, string port)
        {
            return resourceProvider.Format("InstallerAction_ServicePortIsOccupied", port);
        }

        public static string GetString_InstallerAction_UcrtUpdateNotInstalled(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("InstallerAction_UcrtUpdateNotInstalled");
        }

        public static string GetString_InstallerAction_UnableToCreateSomeAdGroups(this IResourceProvider resourceProvider, string errorMessage, string groupNames)
        {
            return resourceProvider.Format("InstallerAction_UnableToCreateSomeAdGroups", errorMessage, groupNames);
        }

        public static string GetString_Installer_CannotUseSystemDatabase(this IResourceProvider resourceProvider, string databaseName)
        {
            return resourceProvider.Format("Installer_CannotUseSystemDatabase", databaseName);
        }

        public static string GetString_Installer_CheckSqlPermissionErrorMessage(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_CheckSqlPermissionErrorMessage");
        }

        public static string GetString_Installer_DatabaseNameCannotBeEmpry(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_DatabaseNameCannotBeEmpry");
        }

        public static string GetString_Installer_EmptySqlConnectionString(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_EmptySqlConnectionString");
        }

        public static string GetString_Installer_InvalidSqlServerVersion(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_InvalidSqlServerVersion");
        }

        public static string GetString_Installer_LocalServerNameAliasCannotBeUsedInSqlServerName(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_LocalServerNameAliasCannotBeUsedInSqlServerName");
        }

        public static string GetString_Installer_NotAbleToDeleteAvBasesFolder(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_NotAbleToDeleteAvBasesFolder");
        }

        public static string GetString_Installer_NotAbleToDeleteDlpBootstrapFolder(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_NotAbleToDeleteDlpBootstrapFolder");
        }

        internal static string Format(this IResourceProvider resourceProvider, string name, params object[] arguments)
        {
            return string.Format(CultureInfo.CurrentCulture, resourceProvider.GetString(name), arguments);
        }
    }

    public static class EnterpriseResourcesBrandInvariantResourceProviderHelper
    {
        public static string GetString_Installer_Manufacturer(this IResourceProvider resourceProvider)
        {
            return resourceProvider.Format("Installer_Manufacturer");
        }
    }
}

namespace Enterprise.Resources.Strings
{
    using Enterprise.Common.Localizing;

    /// <summary>
    /// Reads the strings of Resources/Strings.resx; cultures without their own strings fall back to English.
    /// </summary>
    public sealed class StringsResourceProvider : IResourceProvider
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("Enterprise.Resources.Strings.Strings", typeof(StringsResourceProvider).Assembly);

        private readonly CultureInfo _culture;

        public StringsResourceProvider(CultureInfo culture)
        {
            _culture = culture;
        }

        public string GetString(string name)
        {
            var value = ResourceManager.GetString(name, _culture);
            if (value == null)
            {
                throw new ArgumentOutOfRangeException(nameof(name), name, "There is no string of that name.");
            }

            return value;
        }
    }
}

namespace Enterprise.Resources.Localizing
{
    using System.Globalization;
    using Enterprise.Common.Localizing;
    using Enterprise.Resources.Strings;

    public sealed class ResourceProviderFactory : IResourceProviderFactory
    {
        public IResourceProvider CreateResourceProvider(CultureInfo culture)
        {
            return new StringsResourceProvider(culture);
        }
    }
}
