/*
 * Collects merge-duplicate-columns options through a dialog that lists the first target node's
 * properties as sources and its workspace's properties as targets. Sources on the action context
 * is cleared first. On OK the dialog's options replace the context's action options; any other
 * dialog result cancels and leaves them as they were.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.Actions;
using Brabefen.Metabase.Options;
using Brabefen.UI.Metabase.Actions;

namespace Brabefen.UI.Metabase.Actions
{
    [ActionConfigAttribute(typeof(MergeDuplicateColumnsAction))]
    public class MergeDuplicateColumnsConfig : IActionConfig
    {
        public ConfigurationResult Configure(ActionConfigContext context)
        {
            // A target that is not a Node gives null, which throws at GetRecord on the next line.
            Node item = context.ActionContext.Targets[0] as Node;
            Record record = item.GetRecord();
            context.ActionContext.Sources = new XMLAbleList();
            using (MergeDuplicateColumnsDialog mergeDuplicateColumnsDialog = new MergeDuplicateColumnsDialog())
            {
            var options = context.GetActionOptions<MergeDuplicateColumnsOptions>();
            mergeDuplicateColumnsDialog.Options = options;
            // The node's descriptor collection is copied element by element into an array in its
            // original order, since the dialog takes an array.
            PropertyDescriptorCollection properties = ((ICustomTypeDescriptor)item).GetProperties();
            PropertyDescriptor[] propertyDescriptor = new PropertyDescriptor[properties.Count];
            for (int i = 0; i < properties.Count; i++)
            {
                propertyDescriptor[i] = properties[i];
            }
            mergeDuplicateColumnsDialog.SourceProperties = propertyDescriptor;
            var writableProperties = record.ParentList.ParentWorkspace.GetProperties();
            // The cast throws InvalidCastException if the workspace returns any other collection
            // type.
            mergeDuplicateColumnsDialog.TargetRecordPropertiesList = (RecordPropertyDescriptorList)writableProperties;
            DialogResult dialogResult = mergeDuplicateColumnsDialog.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK)
            {
                return ConfigurationResult.Cancel;
            }
            // The options are assigned back to the context only on OK.
            context.ActionOptions = mergeDuplicateColumnsDialog.Options;
            return ConfigurationResult.OK;
            }
        }
    }
}
