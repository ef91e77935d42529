namespace Brabefen.Actions
{
    /// <summary>Base of every action's settings.</summary>
    public class ActionOptions
    {
    }
}
