/*
 * Holds a web application's Guid, names and web service Guid, plus its site collections. ToString
 * prints the base text followed by each site's own text.
 */
using System;
using System.Text;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
	[Serializable]
	public sealed class PBWebApplication : PBSerializedObject
	{
		public PBWebApplication(Guid id, Guid webServiceId, string name, string displayName) : 
            base(id, name, displayName)
		{
			this.webServiceId = webServiceId;
		}

		/// <summary>
		/// Provides a custom string representation of the object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(base.ToString());
			sb.AppendLine("Site collections: ");

			foreach (PBSite site in sites)
			{
				sb.AppendLine(site.ToString());
			}

			return sb.ToString();
		}

		/// <summary>
		/// The list itself is returned, so pruning in BackupSetHelper removes sites from this
		/// object directly.
		/// </summary>
		public PBSiteList Sites
		{
			get { return sites; }
		}

		public Guid WebServiceId
		{
			get { return webServiceId; }
		}


		private readonly PBSiteList sites = new PBSiteList();
		/// <summary>
		/// The web service Guid is set only by the constructor.
		/// </summary>
		private readonly Guid webServiceId;
	}
}
