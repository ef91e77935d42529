using System;

namespace Brabefen.Metabase.DataTypes
{
    /// <summary>The dialog that configures properties of a smart data type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SmartDataTypeConfigurationDialogAttribute : Attribute
    {
        public SmartDataTypeConfigurationDialogAttribute(Type dialogType)
        {
            DialogType = dialogType;
        }

        public Type DialogType { get; private set; }
    }

    /// <summary>The grid cell that shows and edits values of a smart data type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SmartDataTypeDataGridViewCellTypeAttribute : Attribute
    {
        public SmartDataTypeDataGridViewCellTypeAttribute(Type cellType)
        {
            CellType = cellType;
        }

        public Type CellType { get; private set; }
    }
}
