/*
 * Records a site user's identity and profile fields from an upgrade export or from SharePoint.
 * InternalPBGroup matches these records by Sid and login name when it resolves owners and members.
 */
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using System;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
	internal sealed class InternalPBUser : InternalPBMember
	{
		// Fields

		private readonly string email;

		private readonly string loginName;

		private readonly string name;

		private readonly string sid;

		private readonly string notes;

		private readonly bool isSiteAdmin;

		// Properties

		internal string Sid { get { return this.sid; } }

		internal string LoginName { get { return this.loginName; } }

		internal string Name { get { return this.name; } }

		internal string Email { get { return this.email; } }

		internal string Notes { get { return this.notes; } }

		internal bool IsSiteAdmin { get { return this.isSiteAdmin; } }

		/// <summary>Whether the user is a domain group (e.g. an Active Directory security group) rather than a person.</summary>
		internal bool IsDomainGroup { get; private set; }

		/// <summary>
		/// The upgrade path leaves IsDomainGroup false, since only the SharePoint constructor sets
		/// it.
		/// </summary>
		public InternalPBUser(UpgradeInternalPBUser user)
			: base(user)
		{
			this.sid = user.Sid;
			this.loginName = user.LoginName;
			this.name = user.Name;
			this.email = user.Email;
			this.notes = user.Notes;
			this.isSiteAdmin = user.IsSiteAdmin;
		}

		internal InternalPBUser(SPUser user)
			: base(user)
		{
			// The login name is logged before any field is copied, so it appears in the log even
			// if a later read throws.
			Logger.Instance.Debug(string.Format("Backup: User {0}", user.LoginName));
			this.sid = user.Sid;
			this.loginName = user.LoginName;
			this.name = user.Name;
			this.email = user.Email;
			this.notes = user.Notes;
			this.isSiteAdmin = user.IsSiteAdmin;
			this.IsDomainGroup = user.IsDomainGroup;
		}
	}
}
