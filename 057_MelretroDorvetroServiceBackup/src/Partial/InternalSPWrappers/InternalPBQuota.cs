/*
 * Holds a site collection's quota limits, together with the name of the quota template when one
 * applies. It is built from an upgrade export or from a SharePoint SPQuota.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	[Serializable]
	internal sealed class InternalPBQuota
	{
		// Fields

		private readonly int invitedUserMaximumLevel;

		private readonly ushort quotaId;

		private readonly string quotaTemplateName;

		private readonly long storageMaximumLevel;

		private readonly long storageWarningLevel;

		// Properties

		internal int InvitedUserMaximumLevel
		{
			get { return this.invitedUserMaximumLevel; }
		}

		internal ushort QuotaId
		{
			get { return this.quotaId; }
		}

		internal string QuotaTemplateName
		{
			get { return this.quotaTemplateName; }
		}

		internal long StorageMaximumLevel
		{
			get { return this.storageMaximumLevel; }
		}

		internal long StorageWarningLevel
		{
			get { return this.storageWarningLevel; }
		}

		internal InternalPBQuota(UpgradeInternalPBQuota quota)
		{
			this.invitedUserMaximumLevel = quota.InvitedUserMaximumLevel;
			this.quotaId = quota.QuotaId;
			this.storageMaximumLevel = quota.StorageMaximumLevel;
			this.storageWarningLevel = quota.StorageWarningLevel;

			// A QuotaId of 0 means no template, so the name is kept only for a non-zero ID with a
			// non-empty name; otherwise it stays null.
			if (this.quotaId != 0 && !string.IsNullOrEmpty(quota.QuotaTemplateName))
			{
				this.quotaTemplateName = quota.QuotaTemplateName;
			}
		}

		internal InternalPBQuota(SPQuota quota)
		{
			this.invitedUserMaximumLevel = quota.InvitedUserMaximumLevel;
			this.quotaId = quota.QuotaID;
			this.storageMaximumLevel = quota.StorageMaximumLevel;
			this.storageWarningLevel = quota.StorageWarningLevel;

			// Scans the farm's quota templates for a matching ID; with no match the name stays
			// null, and if several match, the last one wins.
			if (this.quotaId != 0)
			{
				foreach (SPQuotaTemplate quotaTemplate in SPWebService.ContentService.QuotaTemplates)
				{
					if (quotaTemplate.QuotaID == quota.QuotaID)
					{
						this.quotaTemplateName = quotaTemplate.Name;
					}
				}
			}
		}
	}
}
