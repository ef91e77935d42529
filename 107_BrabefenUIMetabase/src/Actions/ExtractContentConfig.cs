/*
 * Configures the extract-content action by opening a dialog seeded entirely from the first target
 * node and keeping whatever options the user confirms. Configure passes in the context's current
 * options, the node's workspace, the node's own properties as sources and a category-filtered set
 * of workspace properties as targets. A cancel returns early and leaves the stored options
 * untouched; any other result replaces m_options with the dialog's options.
 * RecursiveCheckboxVisible is only forwarded to the dialog, so it must be set before Configure
 * runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.Actions;
using Brabefen.Metabase.Options;
using Brabefen.UI.Metabase.Widgets;

namespace Brabefen.UI.Metabase.Actions
{
    [ActionConfigAttribute(typeof(ExtractContentAction))]
    public class ExtractContentConfig : IActionConfig
    {
        protected ExtractContentOptions m_options = new ExtractContentOptions();
        protected bool m_RecursiveVisible;
        public ActionOptions Options
        {
            get
            {
                return this.m_options;
            }
            set
            {
                // The as-cast gives null for any other ActionOptions type, so after such an
                // assignment the getter returns null rather than the old options.
                this.m_options = (value as ExtractContentOptions);
            }
        }

        public bool RecursiveCheckboxVisible
        {
            get { return m_RecursiveVisible; }
            set { m_RecursiveVisible = value; }
        }

        public virtual ConfigurationResult Configure(ActionConfigContext context)
        {
            // Only index 0 of the targets is read; an empty list throws, and a target that is not
            // an ExplorerNode throws InvalidCastException at the casts below.
            IXMLAbleList ixmlAbleLists = context.ActionContext.Targets;
            using (ExtractContentDialog extractContentDialog = new ExtractContentDialog()
            {
                Text = "Extract Content from Property",
                Options = context.GetActionOptions<ExtractContentOptions>(),
                Workspace = ((ExplorerNode)ixmlAbleLists[0]).Record.ParentWorkspace,
                SourceProperties = ((ExplorerNode)ixmlAbleLists[0]).GetProperties(),
                TargetProperties = ExtractContentConfig.GetTargetProperties((ExplorerNode)ixmlAbleLists[0]),
                RecursiveCheckboxVisible = RecursiveCheckboxVisible
            })
            {
                // The return value of ShowDialog is ignored; the outcome is read from the dialog's
                // own ConfigurationResult property instead.
                extractContentDialog.ShowDialog();
                if (extractContentDialog.ConfigurationResult == ConfigurationResult.Cancel)
                {
                    return ConfigurationResult.Cancel;
                }
                // The chosen options are kept on this config object and are not written back into
                // the context.
                this.m_options = extractContentDialog.Options;
                return extractContentDialog.ConfigurationResult;
            }
        }

        /// <summary>
        /// Targets come from the node's workspace rather than the node, so every record in that
        /// workspace offers the same candidates.
        /// </summary>
        private static PropertyDescriptorCollection GetTargetProperties(ExplorerNode node)
        {
            // The filter is an exact, case-sensitive match against the two category names; a
            // property in any other category is left out.
            IEnumerable<PropertyDescriptor> propertyDescriptors = node.Record.ParentWorkspace
                .GetProperties()
                .OfType<PropertyDescriptor>()
                .Where(p => p.Category == "Misc" || p.Category == "Extracted Content");

            return new PropertyDescriptorCollection(propertyDescriptors.ToArray());
        }
    }
}
