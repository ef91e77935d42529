using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Explorer;
using Brabefen.Metabase.Data;

namespace Brabefen.Metabase
{
    /// <summary>
    /// A named set of records sharing one list of properties (columns) and views; changes to the properties or
    /// the views raise PropertiesChanged or SettingsChanged when committed.
    /// </summary>
    public class Workspace : Folder, List
    {
        public delegate void PropertiesChangedHandler();
        public delegate void SettingsChangedHandler();

        private readonly RecordPropertyDescriptorList m_properties = new RecordPropertyDescriptorList();
        private ViewList m_views = new ViewList();
        private bool m_propertiesChanged;
        private bool m_settingsChanged;

        public event PropertiesChangedHandler PropertiesChanged;
        public event SettingsChangedHandler SettingsChanged;

        public Workspace(string name)
        {
            Name = name;
            ID = Guid.NewGuid().ToString();
            Records = new RecordList(this);
            m_properties.Workspace = this;
            m_views.Add(new View("Default"));
        }

        public string ID { get; set; }

        public RecordList Records { get; private set; }

        /// <summary>The frame (1 or 2) the browser view shows the selected record's content in.</summary>
        public int BrowserViewFrame { get; set; }

        /// <summary>The Url or TextMoniker property whose content the browser view's first (second) frame shows.</summary>
        public PropertyDescriptor BrowserViewFrame1Property { get; set; }
        public PropertyDescriptor BrowserViewFrame2Property { get; set; }

        public override IEnumerable<ListItem> GetItems()
        {
            foreach (Record record in Records)
                yield return record;
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return m_properties;
        }

        /// <summary>
        /// Takes the columns of the list given (the workspace's own list, as edited by the property dialogs, or another):
        /// columns missing from it are removed, new ones join every view.
        /// </summary>
        public void SetProperties(RecordPropertyDescriptorList properties)
        {
            List<RecordPropertyDescriptor> incoming = properties.Cast<RecordPropertyDescriptor>().ToList();
            foreach (RecordPropertyDescriptor old in m_properties.Cast<RecordPropertyDescriptor>().ToList())
                if (!incoming.Any(p => p.Name == old.Name))
                    RemoveProperty(old.Name);
            foreach (RecordPropertyDescriptor property in incoming)
            {
                property.Workspace = this;
                if (m_properties.Find(property.Name, false) == null)
                    m_properties.Add(property);
                foreach (View view in m_views)
                    if (view.ViewProperties.Find(property.Name) == null)
                        view.ViewProperties.Add(new ViewProperty(property.Name, true) { PropertyDescriptor = property });
            }
            m_propertiesChanged = true;
        }

        /// <summary>Adds a column from its parts; returns null when one of that name exists.</summary>
        public PropertyDescriptor AddProperty(string name, Type type, string category, string displayName, string description, bool browsable, bool readOnly, bool displayed)
        {
            if (m_properties.Find(name, true) != null)
                return null;
            RecordPropertyDescriptor property = new RecordPropertyDescriptor(name, type, new Attribute[] { new BrowsableAttribute(browsable) });
            property.SetCategory(category);
            property.SetDisplayName(displayName);
            property.SetDescription(description);
            AddProperty(property);
            if (!displayed)
                foreach (View view in m_views)
                    view.ViewProperties.Find(name).IsDisplayed = false;
            return property;
        }

        bool List.EnableVersioning
        {
            get { return false; }
        }

        FieldCollection List.Fields
        {
            get { return Records.Fields; }
        }

        ListItemCollection List.GetItems()
        {
            return Records;
        }

        /// <summary>Adds a column to every record; it shows in the selected view until hidden.</summary>
        public void AddProperty(RecordPropertyDescriptor property)
        {
            if (m_properties.Find(property.Name, true) != null)
                throw new ArgumentException("A column named " + property.Name + " already exists.");
            property.Workspace = this;
            m_properties.Add(property);
            foreach (View view in m_views)
                view.ViewProperties.Add(new ViewProperty(property.Name, true) { PropertyDescriptor = property });
            m_propertiesChanged = true;
        }

        public void RemoveProperty(string name)
        {
            RecordPropertyDescriptor property = (RecordPropertyDescriptor)m_properties.Find(name, true);
            if (property == null)
                return;
            m_properties.Remove(property);
            foreach (Record record in Records)
                record.Values.Remove(property.Name);
            foreach (View view in m_views)
                view.ViewProperties.RemoveAll(p => p.Name == name);
            m_propertiesChanged = true;
        }

        /// <summary>A copy of the views; changes reach the workspace through SetViews.</summary>
        public ViewList GetViews()
        {
            return m_views.Clone();
        }

        public void SetViews(ViewList views)
        {
            m_views = views.Clone();
            m_settingsChanged = true;
        }

        public Record AddRecord()
        {
            Record record = new Record(Records);
            Records.Add(record);
            Records.FillFactorsUpToDate = false;
            return record;
        }

        /// <summary>Raises the change events for what changed since the last commit.</summary>
        public void CommitChanges()
        {
            bool properties = m_propertiesChanged, settings = m_settingsChanged;
            m_propertiesChanged = m_settingsChanged = false;
            if (properties && PropertiesChanged != null)
                PropertiesChanged();
            if ((properties || settings) && SettingsChanged != null)
                SettingsChanged();
        }
    }
}
