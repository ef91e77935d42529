/*
 * Type converter that lets a SharePoint data value be shown as text but not entered as text.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Brabefen.SharePoint;

namespace Brabefen.UI.Metabase.DataTypes
{
    /// <summary>
    /// Type converter for the SharePointDataValue
    /// </summary>
    internal class SharePointDataValueTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Conversion from a string is refused outright. Other source types fall through to the
            // base converter.
            if (sourceType == typeof(string))
            {
                return false;
            }
            return base.CanConvertFrom(context, sourceType);                     
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // ConvertTo is not overridden, so the base TypeConverter produces the string by
            // calling the value's ToString.
            if (destinationType == typeof(string))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }
    }
}
