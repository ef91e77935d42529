using System;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	/// <summary>
	/// Wraps <see cref="SPModerationInformation"/> making the object serializable, so it can be saved into a file or sent over the network
	/// and posssible to change it and apply it to other sites/lists.
	/// </summary>
	[Serializable]
	internal sealed class InternalPBModerationInformation
	{
		private readonly string comment;
		private readonly SPModerationStatusType status;

		internal string Comment
		{
			get { return comment; }
		}

		internal SPModerationStatusType Status
		{
			get { return status; }
		}

		internal InternalPBModerationInformation(string comment, SPModerationStatusType status)
		{
			this.comment = comment;
			this.status = status;
		}
	}
}
