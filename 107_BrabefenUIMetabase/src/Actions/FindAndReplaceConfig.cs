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
            Node node = context.ActionContext.Targets[0] as Node;
            context.ActionContext.Sources = new XMLAbleList();
            Record record = node.GetRecord();
            if (record.ParentList.ListView.SelectedProperty != null)
            {
                context.GetActionOptions<FindAndReplaceOptions>().Property = record.ParentList.ListView.SelectedProperty.Name;
            }
            var descriptors = record.GetProperties();
            if (descriptors == null || descriptors.Count <= 1)
            {
                FlatXtraMessageBox.Show(
                    "There are no writable properties available.  Please create a new custom property before continuing.",
                    "No writable properties", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return ConfigurationResult.Cancel;
            }
            using (FindAndReplaceDialog findAndReplaceOptions = new FindAndReplaceDialog())
            {
                findAndReplaceOptions.Properties = descriptors;
                if (findAndReplaceOptions.Properties == null || findAndReplaceOptions.Properties.Count <= 1)
                {
                    FlatXtraMessageBox.Show(
                        "There are no writable properties available.  Please create a new custom property before continuing.",
                        "No writable properties", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return ConfigurationResult.Cancel;
                }
                findAndReplaceOptions.Options = context.GetActionOptions<FindAndReplaceOptions>();
                if (findAndReplaceOptions.ShowDialog() != DialogResult.OK)
                {
                    return ConfigurationResult.Cancel;
                }
                return ConfigurationResult.OK;
            }
        }
    }
}
