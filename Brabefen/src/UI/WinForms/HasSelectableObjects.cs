using Brabefen.Actions;

namespace Brabefen.UI.WinForms
{
    /// <summary>A control whose selection actions run on; FocusedSelectableContainer is the inner one that has the focus, if any.</summary>
    public interface HasSelectableObjects
    {
        IXMLAbleList SelectedObjects { get; }
        HasSelectableObjects FocusedSelectableContainer { get; }
    }
}
