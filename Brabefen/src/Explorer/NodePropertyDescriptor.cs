using System;
using System.ComponentModel;

namespace Brabefen.Explorer
{
    /// <summary>Where a node property comes from: the source platform (built in) or the user's own columns.</summary>
    public enum MetabasePDTarget
    {
        Source,
        PLATFORM_SPECIFIC
    }

    /// <summary>A node's own (reflected) property as a column: read-only, from the platform.</summary>
    public class NodePropertyDescriptor : PropertyDescriptor
    {
        private readonly PropertyDescriptor m_inner;

        public NodePropertyDescriptor(PropertyDescriptor inner, MetabasePDTarget appliesTo) : base(inner)
        {
            m_inner = inner;
            AppliesTo = appliesTo;
        }

        public MetabasePDTarget AppliesTo { get; private set; }

        /// <summary>A setting of the column's data type; a platform property has none (null).</summary>
        public virtual string GetConfigurationValue(string sConfigurationKey)
        {
            return null;
        }

        public override Type ComponentType { get { return m_inner.ComponentType; } }
        public override bool IsReadOnly { get { return true; } }
        public override Type PropertyType { get { return m_inner.PropertyType; } }
        public override bool CanResetValue(object component) { return false; }
        public override object GetValue(object component) { return m_inner.GetValue(component); }
        public override void ResetValue(object component) { }
        public override void SetValue(object component, object value) { throw new NotSupportedException(Name + " is read-only."); }
        public override bool ShouldSerializeValue(object component) { return false; }
    }
}
