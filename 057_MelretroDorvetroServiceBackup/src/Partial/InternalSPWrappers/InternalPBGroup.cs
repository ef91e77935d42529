/*
 * Captures a site group's settings, owner and members as a serializable record, built from
 * SharePoint or from an upgrade export. Both constructors resolve the owner and members against
 * the parent web's user and group lists, reusing the objects already there. This way one user is
 * held as a single instance across the web's records. An owner not found in those lists leaves
 * Owner null, and a member not found becomes a new InternalPBUser held only by this group.
 */
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using System;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
	internal sealed class InternalPBGroup : InternalPBMember
	{
		// Fields

		private readonly bool? allowMembersEditMembership;

		/// <summary>
		/// Like the other bool? settings here, null in the SharePoint path means reading that
		/// property threw a NullReferenceException.
		/// </summary>
		private readonly bool? allowRequestToJoinLeave;

		private readonly bool? autoAcceptRequestToJoinLeave;

		private readonly string description;

		private readonly string name;

		private readonly bool? onlyAllowMembersViewMembership;

		private readonly string requestToJoinLeaveEmailSetting;

		private readonly InternalPBUserList users;

		// Properties

		internal string Name
		{
			get { return this.name; }
		}

		/// <summary>What a differential backup found happened to the group since the full backup.</summary>
		internal DifferentialChangeType ChangeType { get; set; }

		internal bool? AllowMembersEditMembership
		{
			get { return this.allowMembersEditMembership; }
		}

		internal bool? AllowRequestToJoinLeave
		{
			get { return this.allowRequestToJoinLeave; }
		}

		internal bool? AutoAcceptRequestToJoinLeave
		{
			get { return this.autoAcceptRequestToJoinLeave; }
		}

		internal string Description
		{
			get { return this.description; }
		}

		internal bool? OnlyAllowMembersViewMembership
		{
			get { return this.onlyAllowMembersViewMembership; }
		}

		/// <summary>
		/// Either an InternalPBUser from parentWebUsers or an InternalPBGroup from parentWebGroups;
		/// the group case resolves only when the owning group is already in parentWebGroups under
		/// its name.
		/// </summary>
		internal InternalPBMember Owner { get; set; }

		internal string RequestToJoinLeaveEmailSetting
		{
			get { return this.requestToJoinLeaveEmailSetting; }
		}

		internal InternalPBUserList Users
		{
			get { return this.users; }
		}

		public InternalPBGroup(UpgradeInternalPBGroup group, InternalPBUserList parentWebUsers, InternalPBGroupList parentWebGroups)
			: base(group)
		{
			this.name = group.Name;
			this.allowMembersEditMembership = group.AllowMembersEditMembership;
			this.allowRequestToJoinLeave = group.AllowRequestToJoinLeave;
			this.autoAcceptRequestToJoinLeave = group.AutoAcceptRequestToJoinLeave;
			this.description = group.Description;
			this.onlyAllowMembersViewMembership = group.OnlyAllowMembersViewMembership;

			// A user owner is looked up by Sid and login name together; a group owner is looked up
			// by name.
			if (group.Owner is UpgradeInternalPBUser)
			{
				UpgradeInternalPBUser userOwner = (UpgradeInternalPBUser) group.Owner;

				if (parentWebUsers.ContainsUser(userOwner.Sid, userOwner.LoginName))
				{
					this.Owner = parentWebUsers.GetUser(userOwner.Sid, userOwner.LoginName);
				}
			}
			else if (group.Owner is UpgradeInternalPBGroup)
			{
				UpgradeInternalPBGroup groupOwner = (UpgradeInternalPBGroup) group.Owner;

				if (parentWebGroups.ContainsKey(groupOwner.Name))
				{
					this.Owner = parentWebGroups[groupOwner.Name];
				}
			}

			this.requestToJoinLeaveEmailSetting = group.RequestToJoinLeaveEmailSetting;
			this.users = new InternalPBUserList(group.Users.Count);

			// A member already in the parent web's list is added as that same instance; any other
			// member gets a new wrapper.
			foreach (UpgradeInternalPBUser user in group.Users)
			{
				if (parentWebUsers.ContainsUser(user.Sid, user.LoginName))
				{
					this.users.Add(parentWebUsers.GetUser(user.Sid, user.LoginName));
				}
				else
				{
					this.users.Add(new InternalPBUser(user));
				}
			}
		}

		/// <summary>
		/// SharePoint path: each nullable setting is read in its own try block, so one failing
		/// property does not stop the others from being read.
		/// </summary>
		internal InternalPBGroup(SPGroup group, InternalPBUserList parentWebUsers, InternalPBGroupList parentWebGroups)
			: base(group)
		{
			this.name = group.Name;
			Logger.Instance.Debug(string.Format("Backup: Group {0}", this.Name));

			// A NullReferenceException from the getter is stored as null, meaning unknown, instead
			// of aborting the whole group.
			try
			{
				this.allowMembersEditMembership = group.AllowMembersEditMembership;
			}
			catch (NullReferenceException)
			{
				this.allowMembersEditMembership = null;
			}

			try
			{
				this.allowRequestToJoinLeave = group.AllowRequestToJoinLeave;
			}
			catch (NullReferenceException)
			{
				this.allowRequestToJoinLeave = null;
			}

			try
			{
				this.autoAcceptRequestToJoinLeave = group.AutoAcceptRequestToJoinLeave;
			}
			catch (NullReferenceException)
			{
				this.autoAcceptRequestToJoinLeave = null;
			}

			this.description = group.Description;

			try
			{
				this.onlyAllowMembersViewMembership = group.OnlyAllowMembersViewMembership;
			}
			catch (NullReferenceException)
			{
				this.onlyAllowMembersViewMembership = null;
			}

			if (group.Owner is SPUser)
			{
				SPUser user = (SPUser) group.Owner;

				if (parentWebUsers.ContainsUser(user.Sid, user.LoginName))
				{
					this.Owner = parentWebUsers.GetUser(user.Sid, user.LoginName);
				}
			}
			else if (group.Owner is SPGroup)
			{
				SPGroup otherGroup = (SPGroup) group.Owner;

				if (parentWebGroups.ContainsKey(otherGroup.Name))
				{
					this.Owner = parentWebGroups[otherGroup.Name];
				}
			}

			this.requestToJoinLeaveEmailSetting = group.RequestToJoinLeaveEmailSetting;

			// Users is read once into a local, so Count and the enumeration use the same
			// collection object.
			SPUserCollection groupUsers = group.Users;
			this.users = new InternalPBUserList(groupUsers.Count);

			foreach (SPUser user in groupUsers)
			{
				if (parentWebUsers.ContainsUser(user.Sid, user.LoginName))
				{
					this.users.Add(parentWebUsers.GetUser(user.Sid, user.LoginName));
				}
				else
				{
					this.users.Add(new InternalPBUser(user));
				}
			}
		}
	}
}
