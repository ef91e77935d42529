using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint.Taxonomy
{
    /// <summary>The term stores a connection reaches, read through its adapter (none when the adapter has no term store access).</summary>
    public class SPTermStoreCollection : IEnumerable<SPTermStore>
    {
        private readonly List<SPTermStore> m_stores = new List<SPTermStore>();

        internal SPTermStoreCollection(SPConnection connection)
        {
            ITaxonomyReader reader = connection.Adapter.Reader as ITaxonomyReader;
            if (reader == null)
                return;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reader.GetTermStores());
            foreach (XmlNode store in doc.SelectNodes("//TermStore"))
                m_stores.Add(new SPTermStore(connection, store));
        }

        public int Count
        {
            get { return m_stores.Count; }
        }

        public IEnumerator<SPTermStore> GetEnumerator()
        {
            return m_stores.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Base of the term store objects: named, identified by their ID.</summary>
    public abstract class SPTaxonomyItem
    {
        internal SPTaxonomyItem(XmlNode xml)
        {
            Id = new Guid(xml.GetAttributeValue("Id"));
            Name = xml.GetAttributeValue("Name");
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            SPTaxonomyItem other = obj as SPTaxonomyItem;
            return other != null && other.GetType() == GetType() && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class SPTermStore : SPTaxonomyItem
    {
        internal SPTermStore(SPConnection connection, XmlNode xml) : base(xml)
        {
            Connection = connection;
            Groups = xml.SelectNodes("Group").Cast<XmlNode>().Select(g => new SPTermGroup(this, g)).ToList();
        }

        /// <summary>The connection the store was read through.</summary>
        public SPConnection Connection { get; private set; }

        public IList<SPTermGroup> Groups { get; private set; }
    }

    public class SPTermGroup : SPTaxonomyItem
    {
        internal SPTermGroup(SPTermStore store, XmlNode xml) : base(xml)
        {
            TermStore = store;
            TermSets = xml.SelectNodes("TermSet").Cast<XmlNode>().Select(s => new SPTermSet(this, s)).ToList();
        }

        public SPTermStore TermStore { get; private set; }

        public IList<SPTermSet> TermSets { get; private set; }
    }

    public class SPTermSet : SPTaxonomyItem
    {
        private SPTermCollection m_terms;

        internal SPTermSet(SPTermGroup group, XmlNode xml) : base(xml)
        {
            TermGroup = group;
        }

        public SPTermGroup TermGroup { get; private set; }

        public SPTermStore TermStore
        {
            get { return TermGroup.TermStore; }
        }

        /// <summary>Every term of the set, at any depth (read once; FetchData reads again).</summary>
        public SPTermCollection GetAllTerms()
        {
            if (m_terms == null)
                FetchData(false);
            return m_terms;
        }

        /// <summary>Reads the set's terms from the server again.</summary>
        public void FetchData(bool bChildrenOnly)
        {
            ITaxonomyReader reader = TermStore.Connection.Adapter.Reader as ITaxonomyReader;
            if (reader == null)
                throw new NotSupportedException("The connection " + TermStore.Connection.Url + " does not reach a term store.");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reader.GetTerms(TermStore.Id.ToString(), Id.ToString()));
            m_terms = new SPTermCollection(doc.SelectNodes("//Term"));
        }
    }

    public class SPTerm : SPTaxonomyItem
    {
        internal SPTerm(XmlNode xml) : base(xml)
        {
        }

        /// <summary>The term this one sits below, or null for a term at the top of the set.</summary>
        public SPTerm Parent { get; internal set; }
    }

    /// <summary>Terms by ID; an unknown ID gives null.</summary>
    public class SPTermCollection : IEnumerable<SPTerm>
    {
        private readonly List<SPTerm> m_terms = new List<SPTerm>();
        private readonly Dictionary<Guid, SPTerm> m_byId = new Dictionary<Guid, SPTerm>();

        internal SPTermCollection(XmlNodeList termsXml)
        {
            foreach (XmlNode termXml in termsXml)
            {
                SPTerm term = new SPTerm(termXml);
                m_terms.Add(term);
                m_byId[term.Id] = term;
            }
            foreach (XmlNode termXml in termsXml)
            {
                Guid parentId;
                if (Guid.TryParse(termXml.GetAttributeValue("ParentId"), out parentId) && m_byId.ContainsKey(parentId))
                    m_byId[new Guid(termXml.GetAttributeValue("Id"))].Parent = m_byId[parentId];
            }
        }

        public SPTerm this[Guid id]
        {
            get
            {
                SPTerm term;
                return m_byId.TryGetValue(id, out term) ? term : null;
            }
        }

        public int Count
        {
            get { return m_terms.Count; }
        }

        public SPTerm[] ToArray()
        {
            return m_terms.ToArray();
        }

        public IEnumerator<SPTerm> GetEnumerator()
        {
            return m_terms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
