/*
 * Captures a SharePoint content type as a serializable snapshot for backup, including its fields,
 * field links, event receivers, workflow associations and XML documents. It can be built from a
 * live SPContentType or from an upgrade-format object. Each constructor first copies scalar
 * settings into private-set properties, then converts every child collection into the matching
 * InternalPB wrapper list. Fields are shared with the parent web's wrapper: when the InternalPBWeb
 * passed in already holds a field with the same id, that instance is reused instead of building a
 * new InternalPBField. For that reason the web's field list should be filled before its content
 * types are wrapped. Duplicate field and field link ids are dropped, keeping the first occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    public sealed class InternalPBContentType : InternalPBSerializedObject
    {
        #region Properties

        internal String ContentTypeId
        {
            get;
            private set;
        }
        internal String Description
        {
            get;
            private set;
        }
        internal String DisplayFormTemplateName
        {
            get;
            private set;
        }
        internal String DisplayFormUrl
        {
            get;
            private set;
        }
        internal String DocumentTemplate
        {
            get;
            private set;
        }
        internal String DocumentTemplateUrl
        {
            get;
            private set;
        }
        internal String EditFormTemplateName
        {
            get;
            private set;
        }
        internal String EditFormUrl
        {
            get;
            private set;
        }
        internal InternalPBEventReceiverDefinitionList EventReceivers
        {
            get;
            private set;
        }
        internal InternalPBFieldLinkList FieldLinks
        {
            get;
            private set;
        }
        internal InternalPBFieldList Fields
        {
            get;
            private set;
        }
        internal String Group
        {
            get;
            private set;
        }
        internal Boolean Hidden
        {
            get;
            private set;
        }
        internal String NewDocumentControl
        {
            get;
            private set;
        }
        internal String NewFormTemplateName
        {
            get;
            private set;
        }
        internal String NewFormUrl
        {
            get;
            private set;
        }
        internal String ParentContentTypeId
        {
            get;
            private set;
        }
        internal String ParentContentTypeName
        {
            get;
            private set;
        }
        internal Guid ParentListGuid
        {
            get;
            private set;
        }
        internal Boolean ReadOnly
        {
            get;
            private set;
        }
        internal Boolean RequireClientRenderingOnNew
        {
            get;
            private set;
        }
        internal Boolean Sealed
        {
            get;
            private set;
        }
        internal InternalPBWorkflowAssociationList WorkflowAssociations
        {
            get;
            private set;
        }
        internal List<String> XmlDocuments
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// The base receives a newly generated Guid, not the content type's id, so the base
        /// identity differs on every construction. The real content type id is kept as text in
        /// ContentTypeId.
        /// </summary>
        public InternalPBContentType(UpgradeInternalPBContentType contentType, InternalPBWeb pbParentWeb) : base(System.Guid.NewGuid(), contentType.Name)
        {
            ContentTypeId = contentType.Id.ToString();
            Description = contentType.Description;
            DisplayFormTemplateName = contentType.DisplayFormTemplateName;
            DisplayFormUrl = contentType.DisplayFormUrl;
            DocumentTemplate = contentType.DocumentTemplate;
            DocumentTemplateUrl = contentType.DocumentTemplateUrl;
            EditFormTemplateName = contentType.EditFormTemplateName;
            EditFormUrl = contentType.EditFormUrl;
            Group = contentType.Group;
            Hidden = contentType.Hidden;
            NewDocumentControl = contentType.NewDocumentControl;
            NewFormTemplateName = contentType.NewFormTemplateName;
            NewFormUrl = contentType.NewFormUrl;
            ParentContentTypeId = contentType.ParentContentTypeId;
            ParentContentTypeName = contentType.ParentContentTypeName;
            ParentListGuid = contentType.ParentListGuid;
            ReadOnly = contentType.ReadOnly;
            RequireClientRenderingOnNew = contentType.RequireClientRenderingOnNew;
            Sealed = contentType.Sealed;
            // When the source has no event receivers, EventReceivers stays null rather than
            // becoming an empty list, so readers must check for null.
            if (contentType.EventReceivers != null)
            {
                List<UpgradeInternalPBEventReceiverDefinition> eventReceivers = contentType.EventReceivers;
                EventReceivers = new InternalPBEventReceiverDefinitionList(eventReceivers.Count);
                foreach (UpgradeInternalPBEventReceiverDefinition er in eventReceivers)
                {
                    EventReceivers.Add(new InternalPBEventReceiverDefinition(er));
                }
            }

            // Fields, FieldLinks, WorkflowAssociations and XmlDocuments are read without null
            // checks, so the upgrade object must supply these lists, empty if need be.
            List<UpgradeInternalPBField> fields = contentType.Fields;
            Fields = new InternalPBFieldList(fields.Count);
            foreach (UpgradeInternalPBField field in fields)
            {
                // Example: source fields A, B, A, with the web already holding B, give Fields =
                // [new wrapper for A, the web's B]. The second A is skipped by this ContainsKey
                // check.
                if (!Fields.ContainsKey(field.Id))
                {
                    if (pbParentWeb.Fields.ContainsKey(field.Id))
                    {
                        Fields.Add(pbParentWeb.Fields[field.Id]);
                    }
                    else
                    {
                        Fields.Add(new InternalPBField(field));
                    }
                }
            }

            List<UpgradeInternalPBFieldLink> fieldLinks = contentType.FieldLinks;
            FieldLinks = new InternalPBFieldLinkList(fieldLinks.Count);
            foreach (UpgradeInternalPBFieldLink fieldLink in fieldLinks)
            {
                // The first field link with a given id wins; later links with the same id are
                // ignored.
                if (!FieldLinks.ContainsKey(fieldLink.Id))
                {
                    FieldLinks.Add(new InternalPBFieldLink(fieldLink));
                }
            }

            // Workflow associations are not deduplicated; every entry is wrapped and added.
            List<UpgradeInternalPBWorkflowAssociation> workflowAssociations = contentType.WorkflowAssociations;
            WorkflowAssociations = new InternalPBWorkflowAssociationList(workflowAssociations.Count);
            foreach (UpgradeInternalPBWorkflowAssociation workflowAssociation in workflowAssociations)
            {
                WorkflowAssociations.Add(new InternalPBWorkflowAssociation(workflowAssociation));
            }

            // The strings are copied into a new list, so the snapshot does not hold the source
            // list itself.
            List<string> xmlDocuments = contentType.XmlDocuments;
            XmlDocuments = new List<String>(xmlDocuments.Count);
            foreach (String xmlDocument in xmlDocuments)
            {
                XmlDocuments.Add(xmlDocument);
            }
        }

        /// <summary>
        /// Builds the snapshot from a live content type. The debug message names the parent list
        /// when there is one, otherwise the parent web; with neither, nothing is logged.
        /// </summary>
        internal InternalPBContentType(SPContentType spContentType, InternalPBWeb pbParentWeb) : base(System.Guid.NewGuid(), spContentType.Name)
        {
            if (spContentType.ParentList != null)
            {
                Melretro.Dorvetro.Shared.Logger.Instance.Debug(
					String.Format("Backup: Content type {0} for list {1}", base.Name, spContentType.ParentList.Title));
            }
            else if (spContentType.ParentWeb != null)
            {
                Melretro.Dorvetro.Shared.Logger.Instance.Debug(
					String.Format("Backup: Content type {0} for web site {1}", base.Name, spContentType.ParentWeb.Name));
            }

            ContentTypeId = spContentType.Id.ToString();
            Description = spContentType.Description;
            DisplayFormTemplateName = spContentType.DisplayFormTemplateName;
            DisplayFormUrl = spContentType.DisplayFormUrl;
            DocumentTemplate = spContentType.DocumentTemplate;
            DocumentTemplateUrl = spContentType.DocumentTemplateUrl;
            EditFormTemplateName = spContentType.EditFormTemplateName;
            EditFormUrl = spContentType.EditFormUrl;
            Group = spContentType.Group;
            Hidden = spContentType.Hidden;
            NewDocumentControl = spContentType.NewDocumentControl;
            NewFormTemplateName = spContentType.NewFormTemplateName;
            NewFormUrl = spContentType.NewFormUrl;
            // Parent is dereferenced directly, so the content type's parent must be available when
            // the snapshot is taken.
            ParentContentTypeId = spContentType.Parent.Id.ToString();
            ParentContentTypeName = spContentType.Parent.Name;
            // ParentListGuid stays Guid.Empty for site-level content types that belong to no list.
            if (spContentType.ParentList != null)
            {
                ParentListGuid = spContentType.ParentList.ID;
            }
            ReadOnly = spContentType.ReadOnly;
            RequireClientRenderingOnNew = spContentType.RequireClientRenderingOnNew;
            Sealed = spContentType.Sealed;
            // Same null rule as the upgrade constructor: a missing receiver collection leaves
            // EventReceivers null.
            if ((spContentType.EventReceivers != null))
            {
                SPEventReceiverDefinitionCollection eventReceivers = spContentType.EventReceivers;
                EventReceivers = new InternalPBEventReceiverDefinitionList(eventReceivers.Count);
                foreach (SPEventReceiverDefinition er in eventReceivers)
                {
                    EventReceivers.Add(new InternalPBEventReceiverDefinition(er));
                }
            }

            SPFieldCollection fields = spContentType.Fields;
            Fields = new InternalPBFieldList(fields.Count);
            // Same reuse and deduplication rule as the upgrade constructor, keyed on SPField.Id.
            // Reusing the web's InternalPBField keeps one shared object per field id across the
            // web and its content types.
            foreach (SPField field in fields)
            {
                if (!Fields.ContainsKey(field.Id))
                {
                    if (pbParentWeb.Fields.ContainsKey(field.Id))
                    {
                        Fields.Add(pbParentWeb.Fields[field.Id]);
                    }
                    else
                    {
                        Fields.Add(new InternalPBField(field));
                    }
                }
            }

            SPFieldLinkCollection fieldLinks = spContentType.FieldLinks;
            FieldLinks = new InternalPBFieldLinkList(fieldLinks.Count);
            foreach (SPFieldLink fieldLink in fieldLinks)
            {
                if (!FieldLinks.ContainsKey(fieldLink.Id))
                {
                    FieldLinks.Add(new InternalPBFieldLink(fieldLink));
                }
            }

            Microsoft.SharePoint.Workflow.SPWorkflowAssociationCollection workflowAssociations = spContentType.WorkflowAssociations;
            WorkflowAssociations = new InternalPBWorkflowAssociationList(workflowAssociations.Count);
            // Each association is wrapped by the InternalPBWorkflowAssociation constructor, which
            // also writes one debug log entry per association.
            foreach (Microsoft.SharePoint.Workflow.SPWorkflowAssociation workflowAssociation in workflowAssociations)
            {
                WorkflowAssociations.Add(new InternalPBWorkflowAssociation(workflowAssociation));
            }

            SPXmlDocumentCollection xmlDocuments = spContentType.XmlDocuments;
            XmlDocuments = new List<String>(xmlDocuments.Count);
            // Each entry of the SPXmlDocumentCollection is enumerated as a string and copied into
            // the new list.
            foreach (String xmlDocument in xmlDocuments)
            {
                XmlDocuments.Add(xmlDocument);
            }
        }
    }
}
