/*
 * Holds a serializable snapshot of one SharePoint field's settings, built either from a live
 * SPField or from an UpgradeInternalPBField. Both constructors pass the id, internal name and
 * title to the base class and copy the same set of settings into the read-only fields. Only the
 * SPField constructor fills Properties and the three lookup properties. After the upgrade
 * constructor, Properties is null, LookupListId is Guid.Empty, LookupListTitle is null and
 * LookupFieldAllowMultipleValues is false.
 */
using System;
using System.Collections;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
	/// <summary>
	/// Wraps <see cref="SPField"/> making it serializable, posssible to change it and apply it to other sites/lists.
	/// </summary>
	[Serializable]
	internal sealed class InternalPBField : InternalPBSerializedObject
	{
		private readonly string aggregationFunction;
		/// <summary>
		/// Nullable like its source value, so an unset value stays distinct from false; the ShowIn*
		/// fields below follow the same rule.
		/// </summary>
		private readonly bool? allowDeletion;
		private readonly string defaultFormula;
		private readonly string defaultValue;
		private readonly string description;
		private readonly string direction;
		private readonly string displaySize;
		private readonly string group;
		private readonly bool hidden;
		private readonly string imeMode;
		private readonly bool indexed;
		private readonly bool noCrawl;
		private readonly string piAttribute;
		private readonly string piTarget;
		private readonly string primaryPiAttribute;
		private readonly string primaryPiTarget;
		private readonly bool pushChangesToLists;
		private readonly bool readOnlyField;
		private readonly string relatedField;
		private readonly bool required;
		private readonly string schemaXml;
		/// <summary>
		/// Trailing underscore because sealed is a C# keyword.
		/// </summary>
		private readonly bool sealed_;
		private readonly bool? showInDisplayForm;
		private readonly bool? showInEditForm;
		private readonly bool? showInListSettings;
		private readonly bool? showInNewForm;
		private readonly bool? showInVersionHistory;
		private readonly bool? showInViewForms;
		private readonly string staticName;
		private readonly string title;
		private readonly string translationXml;
		/// <summary>
		/// The upgrade constructor casts a number into this enum, so the source's numbering must
		/// match SPFieldType.
		/// </summary>
		private readonly SPFieldType type;
		private readonly string xpath;

		/// <summary>
		/// Returns the base Name, which both constructors set from the source field's InternalName.
		/// </summary>
		internal string InternalName
		{
			get { return Name; }
		}

		internal string AggregationFunction
		{
			get { return aggregationFunction; }
		}

		internal bool? AllowDeletion
		{
			get { return allowDeletion; }
		}

		internal string DefaultFormula
		{
			get { return defaultFormula; }
		}

		internal string DefaultValue
		{
			get { return defaultValue; }
		}

		internal string Description
		{
			get { return description; }
		}

		internal string Direction
		{
			get { return direction; }
		}

		internal string DisplaySize
		{
			get { return displaySize; }
		}

		internal string Group
		{
			get { return group; }
		}

		internal bool Hidden
		{
			get { return hidden; }
		}

		internal string ImeMode
		{
			get { return imeMode; }
		}

		internal bool Indexed
		{
			get { return indexed; }
		}

		internal bool NoCrawl
		{
			get { return noCrawl; }
		}

		internal string PiAttribute
		{
			get { return piAttribute; }
		}

		internal string PiTarget
		{
			get { return piTarget; }
		}

		internal string PrimaryPiAttribute
		{
			get { return primaryPiAttribute; }
		}

		internal string PrimaryPiTarget
		{
			get { return primaryPiTarget; }
		}

		internal bool PushChangesToLists
		{
			get { return pushChangesToLists; }
		}

		internal bool ReadOnlyField
		{
			get { return readOnlyField; }
		}

		internal string RelatedField
		{
			get { return relatedField; }
		}

		internal bool Required
		{
			get { return required; }
		}

		internal string SchemaXml
		{
			get { return schemaXml; }
		}

		internal bool Sealed
		{
			get { return sealed_; }
		}

		internal bool? ShowInDisplayForm
		{
			get { return showInDisplayForm; }
		}

		internal bool? ShowInEditForm
		{
			get { return showInEditForm; }
		}

		internal bool? ShowInListSettings
		{
			get { return showInListSettings; }
		}

		internal bool? ShowInNewForm
		{
			get { return showInNewForm; }
		}

		internal bool? ShowInVersionHistory
		{
			get { return showInVersionHistory; }
		}

		internal bool? ShowInViewForms
		{
			get { return showInViewForms; }
		}

		internal string StaticName
		{
			get { return staticName; }
		}

		internal string Title
		{
			get { return title; }
		}

		internal string TranslationXml
		{
			get { return translationXml; }
		}

		internal SPFieldType Type
		{
			get { return type; }
		}

		internal string Xpath
		{
			get { return xpath; }
		}

		/// <summary>
		/// Rebuilds a field from an upgrade object by copying its settings one to one; Properties
		/// and the lookup properties are left at their defaults.
		/// </summary>
		public InternalPBField(UpgradeInternalPBField field)
			: base(field.Id, field.InternalName, field.Title)
		{
			aggregationFunction = field.AggregationFunction;
			allowDeletion = field.AllowDeletion;
			defaultFormula = field.DefaultFormula;
			defaultValue = field.DefaultValue;
			description = field.Description;
			direction = field.Direction;
			displaySize = field.DisplaySize;
			group = field.Group;
			hidden = field.Hidden;
			imeMode = field.ImeMode;
			indexed = field.Indexed;
			noCrawl = field.NoCrawl;
			piAttribute = field.PiAttribute;
			piTarget = field.PiTarget;
			primaryPiAttribute = field.PrimaryPiAttribute;
			primaryPiTarget = field.PrimaryPiTarget;
			pushChangesToLists = field.PushChangesToLists;
			readOnlyField = field.ReadOnlyField;
			relatedField = field.RelatedField;
			required = field.Required;
			schemaXml = field.SchemaXml;
			sealed_ = field.Sealed;
			showInDisplayForm = field.ShowInDisplayForm;
			showInEditForm = field.ShowInEditForm;
			showInListSettings = field.ShowInListSettings;
			showInNewForm = field.ShowInNewForm;
			showInVersionHistory = field.ShowInVersionHistory;
			showInViewForms = field.ShowInViewForms;
			staticName = field.StaticName;
			title = field.Title;
			translationXml = field.TranslationXml;
			// An enum cast does no range check, so a number outside SPFieldType's values is stored
			// without error.
			type = (SPFieldType)field.Type;
			xpath = field.Xpath;
		}

		/// <summary>The lookup list of a lookup field (Guid.Empty for other fields, or where the list is not in the same site).</summary>
		internal Guid LookupListId { get; private set; }

		/// <summary>
		/// Null when the field has no parent list or the lookup list cannot be read from the
		/// field's own web.
		/// </summary>
		internal string LookupListTitle { get; private set; }

		/// <summary>
		/// Copied only from lookup fields; false for every other field.
		/// </summary>
		internal bool LookupFieldAllowMultipleValues { get; private set; }

		/// <summary>Settings restored on an existing field: DefaultFormula, DefaultValue, EnforceUniqueValues, Group,
		/// PushChangesToLists, Required.</summary>
		internal Hashtable Properties { get; private set; }

		/// <summary>
		/// Captures a live field in three steps: the settings that are restored on an existing
		/// field, then lookup details, then the full copy of settings.
		/// </summary>
		internal InternalPBField(SPField field)
			: base(field.Id, field.InternalName, field.Title)
		{
			// Keys are setting names and values are boxed copies read at backup time, e.g.
			// "Required" maps to a boxed true or false.
			Properties = new Hashtable
			{
				{ "DefaultFormula", field.DefaultFormula },
				{ "DefaultValue", field.DefaultValue },
				{ "EnforceUniqueValues", field.EnforceUniqueValues },
				{ "Group", field.Group },
				{ "PushChangesToLists", field.PushChangesToLists },
				{ "Required", field.Required }
			};

			// The as cast yields null for non-lookup fields, which then skip this block.
			SPFieldLookup lookupField = field as SPFieldLookup;
			if (lookupField != null)
			{
				Guid lookupListId;
				// LookupList is a string; when it is not a Guid, LookupListId stays Guid.Empty and
				// the title is never looked up, but AllowMultipleValues is still read.
				if (Guid.TryParse(lookupField.LookupList, out lookupListId))
				{
					LookupListId = lookupListId;
					try
					{
						// The list is searched only in the web that holds the field's parent list,
						// and any exception leaves the title null.
						LookupListTitle = lookupField.ParentList != null ? lookupField.ParentList.ParentWeb.Lists[lookupListId].Title : null;
					}
					catch (Exception)
					{
						// the lookup list lies in another web, or no longer exists
					}
				}
				LookupFieldAllowMultipleValues = lookupField.AllowMultipleValues;
			}

			aggregationFunction = field.AggregationFunction;
			allowDeletion = field.AllowDeletion;
			defaultFormula = field.DefaultFormula;
			defaultValue = field.DefaultValue;
			description = field.Description;
			direction = field.Direction;
			displaySize = field.DisplaySize;
			group = field.Group;
			hidden = field.Hidden;
			// The SPField names differ in casing from the upgrade object's (IMEMode, PIAttribute,
			// XPath), but they map to the same fields.
			imeMode = field.IMEMode;
			indexed = field.Indexed;
			noCrawl = field.NoCrawl;
			piAttribute = field.PIAttribute;
			piTarget = field.PITarget;
			primaryPiAttribute = field.PrimaryPIAttribute;
			primaryPiTarget = field.PrimaryPITarget;
			pushChangesToLists = field.PushChangesToLists;
			readOnlyField = field.ReadOnlyField;
			relatedField = field.RelatedField;
			required = field.Required;
			schemaXml = field.SchemaXml;
			sealed_ = field.Sealed;
			showInDisplayForm = field.ShowInDisplayForm;
			showInEditForm = field.ShowInEditForm;
			showInListSettings = field.ShowInListSettings;
			showInNewForm = field.ShowInNewForm;
			showInVersionHistory = field.ShowInVersionHistory;
			showInViewForms = field.ShowInViewForms;
			staticName = field.StaticName;
			title = field.Title;
			translationXml = field.TranslationXml;
			// No cast is needed here because SPField.Type already is an SPFieldType.
			type = field.Type;
			xpath = field.XPath;
		}
	}
}
