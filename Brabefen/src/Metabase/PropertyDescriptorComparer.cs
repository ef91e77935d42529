using System;
using System.Collections;
using System.ComponentModel;

namespace Brabefen.Metabase
{
    public enum PropertyDescriptorCompareMethod
    {
        Name,
        DisplayName,
        Category
    }

    /// <summary>Orders property descriptors by name, display name or category (then display name), ignoring case.</summary>
    public class PropertyDescriptorComparer : IComparer
    {
        private readonly PropertyDescriptorCompareMethod m_method;

        public PropertyDescriptorComparer(PropertyDescriptorCompareMethod method)
        {
            m_method = method;
        }

        public int Compare(object x, object y)
        {
            PropertyDescriptor a = (PropertyDescriptor)x, b = (PropertyDescriptor)y;
            switch (m_method)
            {
                case PropertyDescriptorCompareMethod.Name:
                    return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                case PropertyDescriptorCompareMethod.Category:
                    int category = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
                    return category != 0 ? category : string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
                default:
                    return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
