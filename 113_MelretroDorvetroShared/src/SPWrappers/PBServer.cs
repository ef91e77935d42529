/*
 * Holds a server's Guid, names, address and role, all fixed at construction, together with a
 * mutable list of service instances and a settable flag for whether the backup service is
 * installed. ToString builds text over several lines: the base text, the address, the role and the
 * flag, followed by one entry for each service instance.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
	/// <summary>
	/// DorveTro implementation of SPServer
	/// </summary>
	[Serializable]
	public sealed class PBServer : PBSerializedObject
	{
		public PBServer(Guid id, string name, string displayName, string address, PBServerRole role) : 
			base(id, name, displayName)
		{
			this.address = address;
			this.role = role;
		}

		/// <summary>
		/// Provides a custom string representation of the object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			// The flag is printed as its current value, so it reflects any later change made
			// through IsBackupServiceInstalled.
			sb.AppendFormat("{0}, Address: {1}, Role: {2}, IsBackupServiceInstalled: {3}", base.ToString(), address, role, isBackupServiceInstalled);
			sb.AppendLine();
			sb.AppendLine("Service instances: ");

			// PBServiceInstance.ToString already ends with a line break, so AppendLine leaves a
			// blank line after each instance.
			foreach (PBServiceInstance si in serviceInstances)
			{
				sb.AppendLine(si.ToString());
			}

			return sb.ToString();
		}

		public string Address
		{
			get { return address; }
		}

		public PBServerRole Role
		{
			get { return role; }
		}

		/// <summary>
		/// The list itself is returned, so callers add service instances through this property.
		/// </summary>
		public List<PBServiceInstance> ServiceInstances
		{
			get { return serviceInstances; }
		}

		public bool IsBackupServiceInstalled
		{
			get { return isBackupServiceInstalled; }
			set { isBackupServiceInstalled = value; }
		}


		private readonly string address;
		private readonly PBServerRole role;
		/// <summary>
		/// The list is created here, so it starts empty and is never null.
		/// </summary>
		private readonly List<PBServiceInstance> serviceInstances = new List<PBServiceInstance>();
		private bool isBackupServiceInstalled;
	}
}
