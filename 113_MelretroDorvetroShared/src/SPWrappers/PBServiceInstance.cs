using System;
using System.Text;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
	[Serializable]
	public sealed class PBServiceInstance : PBSerializedObject
	{
		public PBServiceInstance(Guid id, string name, string displayName, string typeName, string status) : 
			base(id, name, displayName)
		{
			this.typeName = typeName;
			this.status = status;
		}

		/// <summary>
		/// Provides a custom string representation of the object.
		/// </summary>
		/// <returns>A string that represents the current object.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0}, Status: {1}, Type name: {2}", base.ToString(), status, typeName);
			sb.AppendLine();

			return sb.ToString();
		}

		public string TypeName
		{
			get { return typeName; }
		}

		public string Status
		{
			get { return status; }
		}


		private readonly string status;
		private readonly string typeName;
	}
}
