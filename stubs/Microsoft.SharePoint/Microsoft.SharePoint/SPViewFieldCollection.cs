// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>The columns a view shows, by internal name, in order; enumerates the names.</summary>
    public class SPViewFieldCollection : IEnumerable
    {
        private readonly List<string> m_names = new List<string>();

        internal SPViewFieldCollection(SPView view) { View = view; }

        public SPView View { get; private set; }
        public int Count { get { return m_names.Count; } }
        public string this[int index] { get { return m_names[index]; } }

        public void Add(string strField) { m_names.Add(strField); }
        public void Add(SPField field) { Add(field.InternalName); }
        public bool Exists(string strField) { return m_names.Contains(strField); }
        public void Delete(string strField) { m_names.Remove(strField); }
        public void DeleteAll() { m_names.Clear(); }

        public void MoveFieldTo(string strField, int index)
        {
            m_names.Remove(strField);
            m_names.Insert(index, strField);
        }

        public string SchemaXml
        {
            get { return new XElement("ViewFields", m_names.Select(n => new XElement("FieldRef", new XAttribute("Name", n)))).ToString(SaveOptions.DisableFormatting); }
        }

        public IEnumerator GetEnumerator() { return m_names.GetEnumerator(); }
    }
}
