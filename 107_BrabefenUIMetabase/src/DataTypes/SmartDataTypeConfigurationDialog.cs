using System.Collections.Generic;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.DataTypes
{
    /// <summary>
    /// Base of the dialogs that configure a property of a smart data type: the property's settings go in and come out as
    /// ConfigurationValues; ReadOnly shows them without letting them change.
    /// </summary>
    public class SmartDataTypeConfigurationDialog : Form
    {
        public virtual bool ReadOnly { get; set; }

        public virtual Dictionary<string, string> ConfigurationValues
        {
            get { return new Dictionary<string, string>(); }
            set { }
        }
    }
}
