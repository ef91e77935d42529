using System;
using System.Windows.Forms;
using Brabefen.Metabase.DataTypes;

namespace Brabefen.UI.Metabase.DataTypes
{
    public static class SmartDataTypeUtils
    {
        /// <summary>A new grid cell for the type, or null when the type names none.</summary>
        public static DataGridViewCell GetDataGridViewCell(Type smartDataType)
        {
            var attribute = (SmartDataTypeDataGridViewCellTypeAttribute)Attribute.GetCustomAttribute(smartDataType, typeof(SmartDataTypeDataGridViewCellTypeAttribute));
            return attribute == null ? null : (DataGridViewCell)Activator.CreateInstance(attribute.CellType);
        }

        /// <summary>A new configuration dialog for the type; a type that names none gets the plain one.</summary>
        public static SmartDataTypeConfigurationDialog GetConfigurationDialog(Type smartDataType)
        {
            var attribute = (SmartDataTypeConfigurationDialogAttribute)Attribute.GetCustomAttribute(smartDataType, typeof(SmartDataTypeConfigurationDialogAttribute));
            return attribute == null ? new SmartDataTypeConfigurationDialog() : (SmartDataTypeConfigurationDialog)Activator.CreateInstance(attribute.DialogType);
        }
    }
}
