using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	/// <summary>
	/// Represents a User field value that can be owned by a user or a group
	/// <see cref="SPFieldUser"/>
	/// </summary>
	[Serializable]
	internal sealed class InternalPBFieldUserValue : InternalPBSerializedObject
	{
		private readonly string originalValue;
		private readonly string principalName;
		private readonly bool isGroup;

		/// <summary>
		/// Gets the original value on source farm
		/// </summary>
		public string OriginalValue
		{
			get { return originalValue; }
		}

		/// <summary>
		/// Gets the principal login name
		/// </summary>
		public string PrincipalName
		{
			get { return principalName; }
		}

		/// <summary>
		/// Gets a value indicating whether this principal is a group
		/// </summary>
		public bool IsGroup
		{
			get { return isGroup; }
		}

		internal InternalPBFieldUserValue(string value, SPFieldCollection fields, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
			: base(Guid.NewGuid())
		{
			originalValue = value;
			string[] originalValues = originalValue.Split(new[] { ';' });
			int valueId;
			if (originalValues.Length >= 1 && Int32.TryParse(originalValues[0], out valueId))
			{
				try
				{
					SPPrincipal principal = fields.Web.SiteUsers.GetByID(valueId);
					principalName = principal.LoginName;
					isGroup = false;
				}
				catch
				{
				}
				if (principalName == null)
				{
					try
					{
						SPPrincipal principal = fields.Web.Groups.GetByID(valueId);
						principalName = principal.Name;
						isGroup = true;
					}
					catch
					{
					}
				}
			}

			if (principalName == null)
			{
				String message = String.Format("Unable to resolve User field value '{0}' to a valid user or group.", value);
				lock (operationMessages) operationMessages.Add(new Melretro.Dorvetro.Shared.Service.Backup.OperationMessage(0, message, Melretro.Dorvetro.Shared.OperationMessageLevel.Warning));
				Logger.Instance.Debug(message);
			}
		}
	}
}
