/*
 * Captures a list item in a serializable form, built either from an upgrade object or from a live
 * SPListItem. The live constructor goes through each field of the item and drops the ones that
 * ShouldSkipField rejects. It stores the rest in FieldValues, keyed by field Id. User values
 * become lists of InternalPBFieldUserValue, and multi-value lookups become dictionaries that map
 * each target item's UniqueId to its text. It then records unique role assignments, earlier
 * versions, workflows and attachment paths, depending on the list's settings. The upgrade
 * constructor copies prepared values and leaves Versions empty, Workflows null and HasLookupFields
 * false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	/// <summary>
	/// Wraps an <see cref="SPListItem"/> making the object serializable, so it can be saved into a file or sent over the network
	/// and posssible to change item ID before applying it to other lists, thus allowing items duplication inside a list.
	/// </summary>
	[Serializable]
	internal sealed class InternalPBListItem : InternalPBSerializedObject
	{
		/// <summary>
		/// The item's integer ID within its list, kept apart from the base Id, which the live
		/// constructor sets to the item's UniqueId.
		/// </summary>
		private readonly int ordinalId;
		private readonly SPFileSystemObjectType fileSystemObjectType;
		private readonly Hashtable properties;
		/// <summary>
		/// Maps field Id to one of: a List of InternalPBFieldUserValue, a Dictionary of Guid to
		/// string, a raw serializable value or null, or a string.
		/// </summary>
		private readonly Hashtable fieldValues;
		private readonly bool hasUniqueRoleAssignments;
		/// <summary>
		/// Null unless hasUniqueRoleAssignments is true.
		/// </summary>
		private readonly List<InternalPBRoleAssignment> roleAssignments;
		/// <summary>
		/// Null unless the list enables attachments; each entry is a path relative to the parent
		/// web.
		/// </summary>
		private readonly List<string> attachments;
		private readonly string webRelativeUrl;
		private readonly string webRelativeFolderUrl;
		private readonly InternalPBModerationInformation moderationInformation;
		private readonly bool missingRequiredFields;

		internal int OrdinalId
		{
			get { return ordinalId; }
		}

		internal SPFileSystemObjectType FileSystemObjectType
		{
			get { return fileSystemObjectType; }
		}

		internal Hashtable Properties
		{
			get { return properties; }
		}

		internal Hashtable FieldValues
		{
			get { return fieldValues; }
		}

		internal List<InternalPBRoleAssignment> RoleAssignments
		{
			get { return roleAssignments; }
		}

		internal bool HasUniqueRoleAssignments
		{
			get { return hasUniqueRoleAssignments; }
		}

		internal List<string> Attachments
		{
			get { return attachments; }
		}

		internal string WebRelativeUrl
		{
			get { return webRelativeUrl; }
		}

		internal InternalPBModerationInformation ModerationInformation
		{
			get { return moderationInformation; }
		}

		internal bool MissingRequiredFields
		{
			get { return missingRequiredFields; }
		}

		internal string WebRelativeFolderUrl
		{
			get { return webRelativeFolderUrl; }
		}

		/// <summary>The item's earlier versions, oldest first (empty where the list keeps no versions).</summary>
		internal List<InternalPBListItemVersion> Versions { get; private set; }

		/// <summary>Whether the item has values in lookup fields (restored after all items of the list exist).</summary>
		internal bool HasLookupFields { get; private set; }

		/// <summary>The workflows that ran on the item (null where none).</summary>
		internal InternalPBWorkflowList Workflows { get; private set; }

		/// <summary>
		/// Whether a field's values are left out of the backup (and so out of the restore): read-only and computed
		/// fields, except the ones that carry who made the item and when, its content type, and workflow data.
		/// </summary>
		internal static bool ShouldSkipField(SPField field, InternalPBList internalPBList)
		{
			// && binds tighter than ||, so a field is kept when it is writable and not computed,
			// or when its Id or workflow link is listed. For example, Created is read-only but
			// listed, so the result is false and it is kept; an unlisted computed field returns
			// true and is skipped.
			return !(!field.ReadOnlyField
					&& field.Type != SPFieldType.Computed
					|| (field.Id == SPBuiltInFieldId.Author
						|| field.Id == SPBuiltInFieldId.Editor
						|| field.Id == SPBuiltInFieldId.Created
						|| field.Id == SPBuiltInFieldId.Modified
						|| field.Id == SPBuiltInFieldId.DiscussionLastUpdated
						|| field.Id == SPBuiltInFieldId.ContentType
						|| field.Id == SPBuiltInFieldId.InstanceID
						|| IsFieldRelatedToWorkflow(field, internalPBList)
						|| field.Id == SPBuiltInFieldId.Title));
		}


		internal InternalPBListItem(UpgradeInternalPBListItem item, InternalPBList internalPBList, InternalPBWeb pbParentWeb)
			: base(item.Id, item.Name, item.DisplayName)
		{
			ordinalId = item.OrdinalId;
			// The enum cast does no range check on the upgrade object's number.
			fileSystemObjectType = (SPFileSystemObjectType)item.FileSystemObjectType;
			webRelativeFolderUrl = item.WebRelativeFolderUrl;
			hasUniqueRoleAssignments = item.HasUniqueRoleAssignments;
			properties = item.Properties;
			webRelativeUrl = item.WebRelativeUrl;
			missingRequiredFields = item.MissingRequiredFields;

			if (item.ModerationInformation != null)
			{
				moderationInformation = new InternalPBModerationInformation(item.ModerationInformation.Comment,
																(SPModerationStatusType)item.ModerationInformation.Status);
			}

			fieldValues = item.FieldValues;

			// Role assignments are copied only for items that break inheritance; otherwise the
			// list stays null.
			if (hasUniqueRoleAssignments)
			{
				roleAssignments = new List<InternalPBRoleAssignment>(item.RoleAssignments.Count);

				foreach (UpgradeInternalPBRoleAssignment roleAssignment in item.RoleAssignments)
				{
					RoleAssignments.Add(new InternalPBRoleAssignment(roleAssignment, pbParentWeb));
				}
			}

			Versions = new List<InternalPBListItemVersion>();

			// When attachments are disabled on the list, attachments stays null.
			if (internalPBList.EnableAttachments)
			{
				attachments = item.Attachments;
			}
		}

		internal InternalPBListItem(SPListItem item, InternalPBList internalPBList, InternalPBWeb pbParentWeb, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
			: base(item.UniqueId, item.Name, item.DisplayName)
		{
			Logger.Instance.Debug(String.Format("Backup: List item {0} in list {1}", Name, item.ParentList.Title));
			ordinalId = item.ID;
			fileSystemObjectType = item.FileSystemObjectType;
			// A folder item records the folder that contains it; a file item records its own
			// Folder's Url; without a Folder, the part of Url before its last '/' is used, e.g.
			// "Lists/T/Sub/5_.000" gives "Lists/T/Sub".
			if (item.Folder != null)
			{
				if (item.FileSystemObjectType == SPFileSystemObjectType.File)
				{
					webRelativeFolderUrl = item.Folder.Url;
				}
				else
				{
					webRelativeFolderUrl = item.Folder.ParentFolder.Url;
				}
			}
			else
			{
				webRelativeFolderUrl = item.Url.Remove(item.Url.LastIndexOf("/"));
			}
			hasUniqueRoleAssignments = item.HasUniqueRoleAssignments;
			properties = item.Properties;
			webRelativeUrl = item.Url;
			missingRequiredFields = item.MissingRequiredFields;

			if (item.ModerationInformation != null)
			{
				moderationInformation = new InternalPBModerationInformation(item.ModerationInformation.Comment,
																item.ModerationInformation.Status);
			}

			SPFieldCollection fields = item.Fields;
			// Skipped fields and fields whose read fails get no key at all, not a null entry.
			fieldValues = new Hashtable(fields.Count);
			foreach (SPField field in fields)
			{
				if (!ShouldSkipField(field, internalPBList))
				{
					try
					{
						// The value is read once into temp; the per-field try makes a failing
						// field get logged and left out while the remaining fields continue.
						Object temp = item[field.Id];
						if (field.Type == SPFieldType.Lookup && temp != null)
						{
							// Set by any non-null lookup value, single or multiple.
							HasLookupFields = true;
						}
						if (field.Type == SPFieldType.User && item[field.Id] != null)
						{
							// User values arrive as "id;#name" pairs, e.g. "12;#Name1;#7;#Name2"
							// splits into four parts and is rebuilt as "12;#Name1" and "7;#Name2".
							// An odd part count makes the last Join throw, which the inner catch
							// logs while keeping the other users.
							String[] userValues = item[field.Id].ToString().Split(new[] { ";#" }, StringSplitOptions.None);
							List<InternalPBFieldUserValue> filteredUserValues = new List<InternalPBFieldUserValue>(userValues.Length / 2);
							for (int i = 0; i < userValues.Length; i += 2)
							{
								try
								{
									string sUserValue = string.Join(";#", userValues, i, 2);
									filteredUserValues.Add(new InternalPBFieldUserValue(sUserValue, fields, operationMessages));
								}
								catch (Exception exc)
								{
									Logger.Instance.Debug(String.Format("Could not save user value of field {0} on list item {1} in list {2} because of: {3}", field.Title, item.Name, item.ParentList.Title, exc.Message), exc);
								}
							}
							fieldValues.Add(field.Id, filteredUserValues);
						}
						else if (field.Type == SPFieldType.Lookup && temp is SPFieldLookupValueCollection && item[field.Id] != null)
						{
							List<SPFieldLookupValue> multipleValCollec = (List<SPFieldLookupValue>)((SPFieldLookupValueCollection)temp);
							Dictionary<Guid, string> saveableMultipleValCollec = new Dictionary<Guid, string>(multipleValCollec.Count);
							// Resolved on the first value and reused; if resolving fails, it stays
							// null and is retried for each value.
							SPList lookupList = null;
							foreach (SPFieldLookupValue s in multipleValCollec)
							{
								SPListItem lookupItem = null;
								try
								{
									if (lookupList == null)
										lookupList = item.ParentList.ParentWeb.Lists[new Guid(((SPFieldLookup)field).LookupList)];
									lookupItem = lookupList.GetItemById(s.LookupId);
								}
								catch
								{
								}
								if (lookupItem != null)
								{
									// Keys by the target item's UniqueId; values whose target
									// cannot be found are dropped. The same target twice makes Add
									// throw, and the outer catch then drops the whole field.
									saveableMultipleValCollec.Add(lookupItem.UniqueId, s.LookupValue);
								}
							}
							fieldValues.Add(field.Id, saveableMultipleValCollec);
						}
						else if ((temp == null) || (AttributeHelper.IsDefined<SerializableAttribute>(temp)))
						{
							fieldValues.Add(field.Id, item[field.Id]);
						}
						else if (temp.ToString().Length > 0)
						{
							Logger.Instance.Debug(String.Format("List item {0}: Saving field {1} with value {2}", item.Name, field.Title, temp));
							fieldValues.Add(field.Id, temp.ToString());
						}
					}
					catch (Exception exc)
					{
						Logger.Instance.Debug(String.Format("Could not save field {0} on list item {1} in list {2} for website {3} because of: {4}", field.Title, item.Name, item.ParentList.Title, item.ParentList.ParentWeb.Name, exc.Message), exc);
					}
				}
			}

			if (hasUniqueRoleAssignments)
			{
				SPRoleAssignmentCollection roleAssignmentsCollection = item.RoleAssignments;
				roleAssignments = new List<InternalPBRoleAssignment>(roleAssignmentsCollection.Count);

				foreach (SPRoleAssignment roleAssignment in roleAssignmentsCollection)
				{
					RoleAssignments.Add(new InternalPBRoleAssignment(roleAssignment, Id, pbParentWeb));
				}
			}

			Versions = new List<InternalPBListItemVersion>();
			if (internalPBList.EnableVersioning)
			{
				// SharePoint lists the versions newest (current) first
				foreach (var version in item.Versions)
				{
					// The current version is skipped because its values are already in
					// fieldValues.
					if (version.IsCurrentVersion)
						continue;

					Hashtable versionValues = new Hashtable();
					foreach (SPField field in fields)
					{
						// Only fields captured as plain values are versioned; user lists and
						// lookup dictionaries are not.
						if (fieldValues.ContainsKey(field.Id) && !(fieldValues[field.Id] is IList) && !(fieldValues[field.Id] is IDictionary))
						{
							try
							{
								versionValues[field.Id] = version[field.InternalName];
							}
							catch (ArgumentException)
							{
								// the field did not exist yet in this version
							}
						}
					}
					// Inserting at the front reverses SharePoint's newest-first order, e.g. 3.0
					// (current), 2.0, 1.0 becomes [1.0, 2.0].
					Versions.Insert(0, new InternalPBListItemVersion(version.VersionLabel, version.Created, versionValues));
				}
			}

			// Workflows stays null for items with no workflows.
			if (item.Workflows.Count > 0)
			{
				Workflows = new InternalPBWorkflowList(item.Workflows.Count);
				foreach (Microsoft.SharePoint.Workflow.SPWorkflow spWorkflow in item.Workflows)
				{
					Workflows.Add(new InternalPBWorkflow(spWorkflow));
				}
			}

			if (internalPBList.EnableAttachments)
			{
				SPAttachmentCollection itemAttachments = item.Attachments;
				attachments = new List<string>(itemAttachments.Count);

				foreach (string attachment in itemAttachments)
				{
					// UrlPrefix is absolute, so the web's absolute URL and one leading '/' are cut
					// off, e.g. prefix W + "/Lists/T/Attachments/5/" with file "a.txt" gives
					// "Lists/T/Attachments/5/a.txt". This works only when the prefix starts with
					// pbParentWeb.AbsoluteUrl.
					string urlPrefix = item.Attachments.UrlPrefix.Remove(0, pbParentWeb.AbsoluteUrl.Length);
					if (urlPrefix.StartsWith("/"))
					{
						urlPrefix = urlPrefix.Remove(0, 1);
					}
					attachments.Add(urlPrefix + attachment);
				}
			}
		}

		/// <summary>
		/// Matches by built-in workflow Ids, by three fixed titles compared without regard to case,
		/// or by a title equal to a workflow association name on the list. As a result, any column
		/// titled "Link" or "Due Date" counts as well.
		/// </summary>
		internal static bool IsFieldRelatedToWorkflow(SPField field, InternalPBList internalPBList)
		{
			bool isRelatedToWorkflow = false;

			if (field == null || internalPBList == null)
				return false;

			string fieldTitle = field.Title;

			if (field.Id == SPBuiltInFieldId.WorkflowListId
				|| field.Id == SPBuiltInFieldId.WorkflowInstanceID
				|| field.Id == SPBuiltInFieldId.WorkflowName
				|| field.Id == SPBuiltInFieldId.WorkflowItemId
				|| field.Id == SPBuiltInFieldId.TaskStatus
				|| String.Compare(fieldTitle, "Workflow History Parent Instance", true) == 0
				|| String.Compare(fieldTitle, "Link", true) == 0
				|| String.Compare(fieldTitle, "Due Date", true) == 0)
			{
				isRelatedToWorkflow = true;
			}

			// Runs even when a match was already found; the result can only change from false to
			// true.
			InternalPBWorkflowAssociationList workflowAssociations = internalPBList.WorkflowAssociations;
			if (workflowAssociations != null)
			{
				foreach (InternalPBWorkflowAssociation workflowAssociation in workflowAssociations)
				{
					if (String.Compare(fieldTitle, workflowAssociation.Name, true) == 0)
					{
						isRelatedToWorkflow = true;
						break;
					}
				}
			}

			return isRelatedToWorkflow;
		}
	}
}
