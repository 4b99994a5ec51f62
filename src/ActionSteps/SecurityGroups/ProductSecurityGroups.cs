/*
 * Creates or reuses three Active Directory security groups during install or upgrade and links
 * them together. ExecuteAction resolves each group through GetOrCreateGroup, which looks the name
 * up and creates the group only when it is absent, marking the wrapper as newly created. The step
 * then waits until every group can be found by name and adds the installing user to a new
 * administrators group. It makes the administrators group manager of whichever other group is new,
 * and adds this computer to the administrators group. Derived steps supply the names through
 * GetProductSecurityGroups and can add more groups in CreateProductSpecificGroups.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Collections;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Installation.CustomActions.Actions;
using Microsoft.Deployment.WindowsInstaller;

namespace Enterprise.Installation.CustomActions.ActionSteps.SecurityGroups
{
    /// <summary>
    /// Name and description pair for one group; the name also serves as the CN and sAMAccountName
    /// when the group is created.
    /// </summary>
    public sealed class SecurityGroupDescriptor
    {
        public SecurityGroupDescriptor(string groupName, string groupDescription)
        {
            GroupDescription = groupDescription;
            GroupName = groupName;
        }

        public string GroupDescription { get; private set; }

        public string GroupName { get; private set; }
    }

    /// <summary>
    /// Descriptors for the three groups the base registration step creates or reuses.
    /// </summary>
    public sealed class ProductSecurityGroups
    {
        public ProductSecurityGroups(
            SecurityGroupDescriptor productAdministratorsGroupName,
            SecurityGroupDescriptor avOperatorsGroupName,
            SecurityGroupDescriptor avSecurityOfficersGroupName
            )
        {
            ProductAdministratorsGroupName = productAdministratorsGroupName;
            AvOperatorsGroupName = avOperatorsGroupName;
            AvSecurityOfficersGroupName = avSecurityOfficersGroupName;
        }

        public SecurityGroupDescriptor ProductAdministratorsGroupName { get; }

        public SecurityGroupDescriptor AvOperatorsGroupName { get; }

        public SecurityGroupDescriptor AvSecurityOfficersGroupName { get; }

        /// <summary>
        /// Builds a new array on each call, ordered administrators, operators, security officers;
        /// the default failure message lists these names.
        /// </summary>
        public string[] GroupNames
        {
            get {
                return new[] {ProductAdministratorsGroupName.GroupName,
                    AvOperatorsGroupName.GroupName,
                        AvSecurityOfficersGroupName.GroupName };
            }
        }
    }

    public abstract class RegisterSecurityGroupsActionStepBase<TInstallerEnvironment, TProperties>
        : AggregatedActionStepBase<TInstallerEnvironment, TProperties>
        where TProperties : CommonActionProperties
        where TInstallerEnvironment : IInstallerEnvironment
    {
        /// <summary>
        /// Called at the start of ExecuteAction and again by the default GetSecurityGroupsNames
        /// when a failure message is built.
        /// </summary>
        protected abstract ProductSecurityGroups GetProductSecurityGroups();
        
        public override bool ShouldExecute
        {
            get
            {
                // Runs only when IsInstallOrUpgrade holds and the partition resolver reports
                // Active Directory available, since every later step queries the directory.
                return IsInstallOrUpgrade && InstallerEnvironment.ActiveDirectoryPartitionResolver.IsActiveDirectoryAvailable;
            }
        }

        public override string ExecuteProgressBarText
        {
            get { return ResourceProvider.GetString_Installation_GroupsCreactionActionStep(); }
        }

        public override ActionResult ExecuteAction()
        {
            try
            {
                var productSecurityGroups = GetProductSecurityGroups();

                // The nested usings dispose the three wrappers in reverse order, after the
                // computer membership step and before CreateProductSpecificGroups runs.
                using (var administratorsGroup = GetOrCreateGroup(productSecurityGroups.ProductAdministratorsGroupName))
                    using (var avOperatorsGroup = GetOrCreateGroup(productSecurityGroups.AvOperatorsGroupName))
                        using (var avSecurityOfficersGroup = GetOrCreateGroup(productSecurityGroups.AvSecurityOfficersGroupName))
                {
                    // Comes first so the membership and managed-by changes below run only once
                    // each group can be found by name.
                    WaitUntilGroupsAreVisibleInGc(new[] { administratorsGroup, avOperatorsGroup, avSecurityOfficersGroup });
                    MakeCurrentUserMemberOfGroup(administratorsGroup);
                    SetManagedByGroup(avOperatorsGroup, administratorsGroup);
                    SetManagedByGroup(avSecurityOfficersGroup, administratorsGroup);

                    try
                    {
                        // Tried for existing groups too; a permissions failure here is logged and
                        // shown as information instead of stopping the step.
                        administratorsGroup.AddMemberToGroup(GetThisComputerDistinguishedName());
                    }
                    catch (ActiveDirectoryPermissionsException ex)
                    {
                        var message = ResourceProvider.GetString_Installation_CannotAddLocalSystemIntoProductAdministrationGroup(administratorsGroup.GroupName);
                        InstallerEnvironment.Logger.WriteException(message, ex, false);
                        InstallerEnvironment.UserInteractionPerformer.InformUser(message, InstallerMessageBoxIcon.Information);
                    }
                }

                CreateProductSpecificGroups();
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is DirectoryServicesCOMException || e is ActiveDirectoryPermissionsException)
            {
                // Only unauthorized, directory COM and permission errors are wrapped, carrying the
                // original message and the group names joined by commas; a visibility timeout
                // passes through unchanged.
                throw new InvalidOperationException(
                    ResourceProvider.GetString_InstallerAction_UnableToCreateSomeAdGroups(
                        e.Message,
                        GetSecurityGroupsNames().JoinToString(", ")),
                        e
                );
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Hook that runs after the base groups are handled; its errors of the three filtered types
        /// are wrapped like the base ones.
        /// </summary>
        protected virtual void CreateProductSpecificGroups()
        {
        }

        /// <summary>
        /// Overridable so a derived step can list its own groups in the failure message.
        /// </summary>
        protected virtual IEnumerable<string> GetSecurityGroupsNames()
        {
            return GetProductSecurityGroups().GroupNames;
        }

        protected void WaitUntilGroupsAreVisibleInGc(IEnumerable<GroupActiveDirectoryObject> groups)
        {
            foreach (var group in groups)
            {
                // Each group gets its own five-minute budget, polled once a second, so three slow
                // groups can wait about fifteen minutes in total.
                var startTime = DateTime.Now;

                while (!ActiveDirectoryGroupHelper.IsGroupExist(InstallerEnvironment.DirectoryEntryFactory, group.GroupName))
                {
                    if (DateTime.Now - startTime > TimeSpan.FromMinutes(5))
                    {
                        throw new HumanReadableException(ResourceProvider.GetString_Installation_GroupHasNotAppearedInGlobalCatalog(group.GroupName));
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
        }

        protected GroupActiveDirectoryObject GetOrCreateGroup(SecurityGroupDescriptor groupDescriptor)
        {
            var factory = InstallerEnvironment.DirectoryEntryFactory;

            // No match creates the group; exactly one match is reused through its LDAP path;
            // Single throws if several groups share the name.
            var existing = factory.GetGroupsFromAd(groupDescriptor.GroupName);

            if (!existing.Any())
            {
                // True marks the group as new, which alone allows the user membership and
                // managed-by changes later.
                return new GroupActiveDirectoryObject(CreateNewGroupInActiveDirectory(groupDescriptor), groupDescriptor.GroupName, true);
            }

            return new GroupActiveDirectoryObject(
                factory.CreateDirectoryEntry(existing.Single().DistinguishedName.ToLdapPath()), groupDescriptor.GroupName, false);
        }

        private string GetThisComputerDistinguishedName()
        {
            return InstallerEnvironment.DirectoryEntryFactory.GetCurrentComputerFromAd().DistinguishedName;
        }

        private IDirectoryEntry CreateNewGroupInActiveDirectory(SecurityGroupDescriptor groupDescriptor)
        {
            var factory = InstallerEnvironment.DirectoryEntryFactory;
            var currentDomainLdapPath = InstallerEnvironment.ActiveDirectoryPartitionResolver.CurrentDomainPath;

            // New groups always go under CN=Users of the current domain; for example, domain path
            // DC=corp,DC=local gives CN=Users,DC=corp,DC=local before ToLdapPath.
            using (var directoryEntry = factory.CreateDirectoryEntry(("CN=Users," + currentDomainLdapPath).ToLdapPath()))
            {
                var entry = directoryEntry.Children.Add("CN=" + groupDescriptor.GroupName, "group");

                entry.Properties["groupType"].Value =
                    new AdPropertyValue(unchecked((int)0x80000008));
                entry.Properties["description"].Value =
                    new AdPropertyValue(groupDescriptor.GroupDescription);
                entry.Properties["sAMAccountName"].Value =
                    new AdPropertyValue(groupDescriptor.GroupName);

                directoryEntry.CommitChanges();

                entry.CommitChanges();

                return entry;
            }
        }

        private static void MakeCurrentUserMemberOfGroup(GroupActiveDirectoryObject group)
        {
            // An existing group keeps its membership; only a group this run created receives the
            // installing user.
            if (!group.IsNewlyCreated)
                return;

            // Adding current user to newly created group.
            group.AddMemberToGroup(UserPrincipal.Current.DistinguishedName);
        }

        private void SetManagedByGroup(GroupActiveDirectoryObject dependedGroup, GroupActiveDirectoryObject managedByGroup)
        {
            // Only a newly created dependent group gets a manager; existing groups keep their
            // current setting.
            if (!dependedGroup.IsNewlyCreated)
                return;

            var directoryEntryFactory = InstallerEnvironment.DirectoryEntryFactory;
            var componentLogger = InstallerEnvironment.Logger;

            componentLogger.WriteInformation("Trying to set full access rights to " + dependedGroup.GroupName + " for " + managedByGroup.GroupName + ".");

            // The second delegate receives the exception from the first and logs it at error
            // severity.
            Common.ExceptionHandling.CriticalExceptionSafeHandle(
                () =>
                {
                    dependedGroup.SetManagedByGroup(managedByGroup, directoryEntryFactory);

                    componentLogger.WriteInformation("Full access to " + dependedGroup.GroupName + " is granted.");
                },
                exception =>
                {
                    componentLogger.WriteException(EventSeverity.Error, "An error occurred in attempt to grant full access rights for ", 
                        exception);
                }
                );
        }

    }
}
