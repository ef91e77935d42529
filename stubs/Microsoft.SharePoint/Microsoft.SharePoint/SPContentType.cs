// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Xml.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public class SPContentType
    {
        private SPContentType m_parent;

        public SPContentType(string id, string name)
        {
            Id = new SPContentTypeId(id);
            Name = name;
        }

        /// <summary>A new child of the parent content type, for the given collection (added to it by its Add):
        /// its id extends the parent's by "00" and a GUID, and it starts with the parent's field links.</summary>
        public SPContentType(SPContentType parentContentType, SPContentTypeCollection collection, string name)
        {
            if (parentContentType == null) throw new ArgumentNullException("parentContentType");
            Id = new SPContentTypeId(parentContentType.Id + "00" + Guid.NewGuid().ToString("N"));
            Name = name;
            m_parent = parentContentType;
            Collection = collection;
            Group = parentContentType.Group;
            foreach (SPFieldLink link in parentContentType.FieldLinks) FieldLinks.Add(link.Clone());
        }

        public SPContentTypeId Id { get; private set; }
        public string Name { get; set; }
        public string Group { get; set; }

        public string SchemaXml
        {
            get { return new XElement("ContentType", new XAttribute("ID", Id), new XAttribute("Name", Name), new XAttribute("Group", Group ?? string.Empty)).ToString(SaveOptions.DisableFormatting); }
        }

        // Added for the content backup provider.
        /// <summary>The collection holding this content type: a list's or a web's.</summary>
        internal SPContentTypeCollection Collection { get; set; }

        public SPList ParentList { get { return Collection == null ? null : Collection.List; } }
        public SPWeb ParentWeb { get { return Collection == null ? null : Collection.Web; } }

        /// <summary>The content type this one derives from: the one it was made from, else the one in its collection
        /// whose id is the parent id; "0x" (and one whose parent is not there) is its own parent.</summary>
        public SPContentType Parent
        {
            get
            {
                if (m_parent != null) return m_parent;
                SPContentType parent = Collection == null || Id.Parent == Id ? null : Collection[Id.Parent];
                return parent ?? this;
            }
        }

        public string Description { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public bool Sealed { get; set; }
        public string DisplayFormTemplateName { get; set; }
        public string DisplayFormUrl { get; set; }
        public string EditFormTemplateName { get; set; }
        public string EditFormUrl { get; set; }
        public string NewFormTemplateName { get; set; }
        public string NewFormUrl { get; set; }
        public string MobileDisplayFormUrl { get; set; }
        public string MobileEditFormUrl { get; set; }
        public string MobileNewFormUrl { get; set; }
        public string NewDocumentControl { get; set; }
        public bool RequireClientRenderingOnNew { get; set; }
        public string JSLink { get; set; }
        public string DocumentTemplate { get; set; }

        /// <summary>The document template's URL: as set when absolute or server-relative, else in the web's
        /// resource folder of this content type (_cts/Name).</summary>
        public string DocumentTemplateUrl
        {
            get
            {
                string template = DocumentTemplate ?? string.Empty;
                if (template.Length == 0 || template.StartsWith("/") || template.Contains("://") || ParentWeb == null) return template;
                return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/_cts/" + Name + "/" + template;
            }
        }

        public SPFieldLinkCollection FieldLinks { get; } = new SPFieldLinkCollection();
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
        public SPWorkflowAssociationCollection WorkflowAssociations { get; } = new SPWorkflowAssociationCollection();
        public SPXmlDocumentCollection XmlDocuments { get; } = new SPXmlDocumentCollection();

        /// <summary>The fields its field links refer to.</summary>
        public SPFieldCollection Fields
        {
            get
            {
                var fields = new SPFieldCollection { Web = ParentWeb };
                fields.AddRange(FieldLinks.ConvertAll(l => l.Field).FindAll(f => f != null));
                return fields;
            }
        }

        /// <summary>Commits the changes; this in-memory content type holds them at once.</summary>
        public void Update() { Update(false, true); }
        public void Update(bool updateChildren) { Update(updateChildren, true); }

        /// <summary>Throws for a sealed or read-only content type when asked to; with updateChildren, adds its
        /// field links to the content types derived from it in the same collection.</summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly)
        {
            if (throwOnSealedOrReadOnly && (Sealed || ReadOnly))
                throw new SPException("The content type \"" + Name + "\" is read only.");
            if (!updateChildren || Collection == null) return;
            foreach (SPContentType child in Collection.FindAll(c => c != this && c.Id.IsChildOf(Id)))
                foreach (SPFieldLink link in FieldLinks)
                    if (child.FieldLinks[link.Id] == null) child.FieldLinks.Add(link.Clone());
        }

        public void Delete()
        {
            if (Collection != null) Collection.Remove(this);
        }
    }
}
