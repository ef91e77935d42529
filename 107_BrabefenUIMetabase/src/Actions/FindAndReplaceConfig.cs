/*
 * Prepares find-and-replace for the first target's record, showing a dialog over that record's
 * properties. When the record's list view has a selected property, its name is written into the
 * context's options first, so the dialog opens on that column. With one property or none, a
 * message box is shown and configuration is cancelled both before and after the dialog is built.
 * On OK it returns OK without assigning options back to the context.
 */
using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.Actions;
using Brabefen.Metabase.Options;
using Brabefen.UI.Metabase.Actions;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Actions
{
    [ActionConfigAttribute(typeof(FindAndReplaceAction))]
    public class FindAndReplaceConfig : IActionConfig
    {
        public ConfigurationResult Configure(ActionConfigContext context)
        {
            // A target that is not a Node gives null here, and the GetRecord call below then
            // throws.
            Node node = context.ActionContext.Targets[0] as Node;
            // Sources is replaced with an empty list before anything else, so even a cancelled
            // configuration leaves it cleared.
            context.ActionContext.Sources = new XMLAbleList();
            Record record = node.GetRecord();
            if (record.ParentList.ListView.SelectedProperty != null)
            {
                context.GetActionOptions<FindAndReplaceOptions>().Property = record.ParentList.ListView.SelectedProperty.Name;
            }
            var descriptors = record.GetProperties();
            // A count of 1 is treated the same as no properties: for example, a record with a
            // single property shows the warning and cancels.
            if (descriptors == null || descriptors.Count <= 1)
            {
                FlatXtraMessageBox.Show(
                    "There are no writable properties available.  Please create a new custom property before continuing.",
                    "No writable properties", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return ConfigurationResult.Cancel;
            }
            using (FindAndReplaceDialog findAndReplaceDialog = new FindAndReplaceDialog())
            {
                findAndReplaceDialog.Properties = descriptors;
                // The same test is repeated on what the dialog's Properties returns after the
                // assignment.
                if (findAndReplaceDialog.Properties == null || findAndReplaceDialog.Properties.Count <= 1)
                {
                    FlatXtraMessageBox.Show(
                        "There are no writable properties available.  Please create a new custom property before continuing.",
                        "No writable properties", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return ConfigurationResult.Cancel;
                }
                findAndReplaceDialog.Options = context.GetActionOptions<FindAndReplaceOptions>();
                // Any result other than OK, including closing the window, is reported as Cancel.
                if (findAndReplaceDialog.ShowDialog() != DialogResult.OK)
                {
                    return ConfigurationResult.Cancel;
                }
                return ConfigurationResult.OK;
            }
        }
    }
}
