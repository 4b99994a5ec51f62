/*
 * Wraps and owns the directory entry of an Active Directory group, along with the group's name and
 * whether it was just created; Dispose disposes that entry. It can add a member by distinguished
 * name and can set another group as the manager of this one.
 */
using System;
using Enterprise.Common.ActiveDirectory;
using System.Linq;using System.Security.Principal;
using System.DirectoryServices;

namespace Enterprise.Installation.CustomActions.ActionSteps.SecurityGroups {
	public sealed class GroupActiveDirectoryObject : IDisposable {
		private readonly IDirectoryEntry _groupDirectoryEntry;

		public GroupActiveDirectoryObject(IDirectoryEntry groupDirectoryEntry, string groupName, bool isNewlyCreated) {
			_groupDirectoryEntry = groupDirectoryEntry;
			IsNewlyCreated = isNewlyCreated;
			GroupName = groupName;
		}

		public string GroupName { get; private set; }
		public bool IsNewlyCreated { get; private set; }

		public void AddMemberToGroup(string memberDistinguishedName) {
			// Compares against the current member values as exact strings. A distinguished name
			// that differs only in case counts as not yet a member. When the name is already
			// present, nothing is added or committed.
			var isAlreadyMember = _groupDirectoryEntry.Properties["member"].Values.Select(item => item.GetString()).Contains(memberDistinguishedName);
			if (isAlreadyMember) {
				return;
			}
			_groupDirectoryEntry.Properties["member"].Add(new AdPropertyValue(memberDistinguishedName));
			_groupDirectoryEntry.CommitChanges();
		}

		/// <summary>
		/// Works on a separate entry opened through the factory from this group's distinguished
		/// name, not on the wrapped entry. It grants the other group's SID write access with no
		/// inheritance, sets managedBy to that group's distinguished name, commits, and then
		/// disposes the entry.
		/// </summary>
		public void SetManagedByGroup(GroupActiveDirectoryObject managedByGroup, IDirectoryEntryFactory directoryEntryFactory) {
			var sid = managedByGroup._groupDirectoryEntry.GetSecurityIdentifier();
			var managedByGroupDistinguishedName = managedByGroup._groupDirectoryEntry.GetDistinguishedName();
			using (var directoryEntry = directoryEntryFactory.CreateDirectoryEntry(_groupDirectoryEntry.GetDistinguishedName().ToLdapPath())) {
				directoryEntry.SetAccess(sid, ActiveDirectoryAccess.Write, ActiveDirectorySecurityInheritance.None);
				directoryEntry.Properties["managedBy"].Value = new AdPropertyValue(managedByGroupDistinguishedName);
				directoryEntry.CommitChanges();
			}
		}

		public void Dispose() {
			_groupDirectoryEntry.Dispose();
		}
	}
}
