using System;
using System.Collections.Generic;
using System.ComponentModel;
using Brabefen.Explorer;

namespace Brabefen.Metabase
{
    /// <summary>One row of a workspace: a value for each of the workspace's properties.</summary>
    public class Record : Brabefen.Website.DocumentNode, ICustomTypeDescriptor
    {
        private static int s_nextId;

        public Record(RecordList parentList)
        {
            ParentList = parentList;
            Parent = parentList.ParentWorkspace;
            ID = System.Threading.Interlocked.Increment(ref s_nextId);
            Values = new Dictionary<string, object>();
        }

        public int ID { get; private set; }

        /// <summary>The address the record's content came from: its first web address value (empty when it has none).</summary>
        public Brabefen.Metabase.DataTypes.Url SourceURL
        {
            get
            {
                foreach (object value in Values.Values)
                    if (value is Brabefen.Metabase.DataTypes.Url)
                        return (Brabefen.Metabase.DataTypes.Url)value;
                return new Brabefen.Metabase.DataTypes.Url("");
            }
        }

        public RecordList ParentList { get; private set; }

        public Workspace ParentWorkspace
        {
            get { return ParentList.ParentWorkspace; }
        }

        /// <summary>False once the record was removed from its workspace.</summary>
        public bool Exists()
        {
            return ParentList.Contains(this);
        }

        internal Dictionary<string, object> Values { get; private set; }

        public object this[string propertyName]
        {
            get
            {
                object value;
                return Values.TryGetValue(propertyName, out value) ? value : null;
            }
            set
            {
                Values[propertyName] = value;
                ParentList.FillFactorsUpToDate = false;
            }
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            return ParentWorkspace.GetProperties();
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
        string ICustomTypeDescriptor.GetClassName() { return TypeDescriptor.GetClassName(this, true); }
        string ICustomTypeDescriptor.GetComponentName() { return Name; }
        TypeConverter ICustomTypeDescriptor.GetConverter() { return TypeDescriptor.GetConverter(this, true); }
        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() { return null; }
        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() { return null; }
        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) { return null; }
        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() { return EventDescriptorCollection.Empty; }
        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) { return EventDescriptorCollection.Empty; }
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() { return GetProperties(); }
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) { return GetProperties(); }
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) { return this; }
    }
}
