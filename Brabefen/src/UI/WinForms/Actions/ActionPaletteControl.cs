using System;
using System.Windows.Forms;
using Brabefen.Actions;

namespace Brabefen.UI.WinForms.Actions
{
    /// <summary>Offers actions as menu items; a click configures the action (its own Configure) and runs it on the hosting control's selection.</summary>
    public class ActionPaletteControl : UserControl
    {
        public HasSelectableObjects HostingControl { get; set; }

        public void AddMenus(ToolStripItemCollection items, ActionCollection actions, bool runOnSelection)
        {
            foreach (Brabefen.Actions.Action action in actions)
            {
                NameAttribute name = (NameAttribute)Attribute.GetCustomAttribute(action.GetType(), typeof(NameAttribute));
                Brabefen.Actions.Action current = action;
                ToolStripMenuItem item = new ToolStripMenuItem(name == null ? action.GetType().Name : name.Name) { Tag = action };
                if (runOnSelection)
                    item.Click += (s, e) => RunAction(current);
                items.Add(item);
            }
        }

        /// <summary>Runs the action on the hosting control's selection once its configuration (if any) says OK.</summary>
        public void RunAction(Brabefen.Actions.Action action)
        {
            IXMLAbleList source = new XMLAbleList();
            IXMLAbleList target = HostingControl == null ? new XMLAbleList() : HostingControl.SelectedObjects ?? new XMLAbleList();
            if (action.Configure(ref source, ref target) != ConfigurationResult.OK)
                return;
            action.Run(source, target);
        }
    }
}
