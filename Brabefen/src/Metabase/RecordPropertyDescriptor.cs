using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Brabefen.Metabase
{
    /// <summary>A workspace column: its value is kept per record under the column's name.</summary>
    public class RecordPropertyDescriptor : PropertyDescriptor
    {
        private readonly Type m_type;
        private string m_displayName;
        private string m_category;
        private string m_description;

        public RecordPropertyDescriptor(string name, Type type, Attribute[] attributes) : base(name, attributes)
        {
            m_type = type;
            Configuration = new RecordPropertyDescriptorConfiguration();
        }

        /// <summary>Settings of a configurable (smart) data type, by key.</summary>
        public RecordPropertyDescriptorConfiguration Configuration { get; private set; }

        public Workspace Workspace { get; internal set; }

        /// <summary>Set by RecordList.UpdateFillFactors; shows among the attributes.</summary>
        public FillFactorAttribute FillFactor { get; set; }

        public override AttributeCollection Attributes
        {
            get { return FillFactor == null ? base.Attributes : AttributeCollection.FromExisting(base.Attributes, FillFactor); }
        }

        public override string DisplayName
        {
            get { return string.IsNullOrEmpty(m_displayName) ? Name : m_displayName; }
        }

        public override string Category
        {
            get { return string.IsNullOrEmpty(m_category) ? base.Category : m_category; }
        }

        public override string Description
        {
            get { return m_description ?? ""; }
        }

        public void SetDisplayName(string displayName) { m_displayName = displayName; }
        public void SetCategory(string category) { m_category = category; }
        public void SetDescription(string description) { m_description = description; }

        public override Type ComponentType
        {
            get { return typeof(Record); }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return m_type; }
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override object GetValue(object component)
        {
            Record record = component as Record;
            return record == null ? null : record[Name];
        }

        public override void ResetValue(object component)
        {
            SetValue(component, null);
        }

        public override void SetValue(object component, object value)
        {
            ((Record)component)[Name] = value;
            OnValueChanged(component, EventArgs.Empty);
        }

        public override bool ShouldSerializeValue(object component)
        {
            return GetValue(component) != null;
        }
    }

    /// <summary>The columns of a workspace.</summary>
    public class RecordPropertyDescriptorList : PropertyDescriptorCollection
    {
        public RecordPropertyDescriptorList() : base(null, false)
        {
        }

        public RecordPropertyDescriptorList(PropertyDescriptor[] properties) : base(properties, false)
        {
        }

        public Workspace Workspace { get; internal set; }
    }
}
