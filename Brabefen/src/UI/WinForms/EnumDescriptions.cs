using System;
using System.ComponentModel;
using System.Linq;

namespace Brabefen.UI.WinForms
{
    /// <summary>An enum's values with their descriptions, to bind a combo box (DisplayMember "Name", ValueMember "Value").</summary>
    public static class EnumDescriptions
    {
        public class EnumValue
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }

        public static EnumValue[] GetComboBoxValues(Type enumType)
        {
            return Enum.GetValues(enumType).Cast<object>().Select(v =>
            {
                var description = (DescriptionAttribute)Attribute.GetCustomAttribute(enumType.GetField(v.ToString()), typeof(DescriptionAttribute));
                return new EnumValue { Name = description == null ? v.ToString() : description.Description, Value = v };
            }).ToArray();
        }
    }
}
