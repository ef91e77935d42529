using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brabefen.Explorer;
using Brabefen.Metabase.Data;

namespace Brabefen.Metabase
{
    /// <summary>The records of one workspace; it is the workspace's list, seen through ListView by the UI.</summary>
    public class RecordList : ListItemCollection, List
    {
        public RecordList(Workspace workspace) : base(null, workspace, new Node[0])
        {
            ParentWorkspace = workspace;
            ListView = new RecordListView(this);
        }

        public Workspace ParentWorkspace { get; private set; }

        public override List ParentList
        {
            get { return this; }
        }

        public RecordListView ListView { get; private set; }

        public bool EnableVersioning
        {
            get { return false; }
        }

        /// <summary>The workspace's properties as list fields.</summary>
        public FieldCollection Fields
        {
            get
            {
                FieldCollection fields = new FieldCollection();
                foreach (PropertyDescriptor property in ParentWorkspace.GetProperties())
                    fields.Add(new Field(property.Name, property.DisplayName, property.PropertyType));
                return fields;
            }
        }

        public ListItemCollection GetItems()
        {
            return this;
        }

        /// <summary>False once a record was added or a value set since UpdateFillFactors.</summary>
        public bool FillFactorsUpToDate { get; internal set; }

        /// <summary>Measures for each column the share of records with a value.</summary>
        public void UpdateFillFactors()
        {
            foreach (RecordPropertyDescriptor property in ParentWorkspace.GetProperties())
            {
                int filled = this.Cast<Record>().Count(r => r[property.Name] != null && r[property.Name].ToString().Length > 0);
                property.FillFactor = new FillFactorAttribute(Count == 0 ? 0 : (double)filled / Count);
            }
            FillFactorsUpToDate = true;
        }

        /// <summary>The records' properties (the workspace's columns).</summary>
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return ParentWorkspace.GetProperties();
        }
    }

    /// <summary>The bindable view of a record list: the current and selected records, the selected property and the base filters.</summary>
    public class RecordListView : BindingList<Record>, Brabefen.Metabase.Interfaces.ISelectableList, Brabefen.Metabase.Interfaces.IFilterableList
    {
        private readonly RecordList m_list;
        private int m_currentIndex = -1;
        private int[] m_selectedIndices = new int[0];

        public event EventHandler CurrentIndexChanged;
        public event EventHandler SelectedIndicesChanged;

        public RecordListView(RecordList list)
        {
            m_list = list;
            list.OnNodeCollectionChanged += (changeType, node) =>
            {
                Clear();
                foreach (Node record in m_list)
                    Add((Record)record);
            };
            Filters = new List<FilterExpression>();
        }

        public List<FilterExpression> Filters { get; private set; }

        public bool IsFiltered
        {
            get { return Filters.Count > 0; }
        }

        public PropertyDescriptor SelectedProperty { get; set; }

        public int CurrentIndex
        {
            get { return m_currentIndex; }
            set
            {
                m_currentIndex = value;
                if (CurrentIndexChanged != null)
                    CurrentIndexChanged(this, EventArgs.Empty);
            }
        }

        public Record CurrentObject
        {
            get { return m_currentIndex >= 0 && m_currentIndex < Count ? this[m_currentIndex] : null; }
            set { CurrentIndex = IndexOf(value); }
        }

        public int[] SelectedIndices
        {
            get { return m_selectedIndices; }
            set
            {
                m_selectedIndices = value ?? new int[0];
                if (SelectedIndicesChanged != null)
                    SelectedIndicesChanged(this, EventArgs.Empty);
            }
        }

        public Record[] SelectedObjects
        {
            get { return Array.ConvertAll(m_selectedIndices, i => this[i]); }
        }
    }
}
