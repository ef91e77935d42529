namespace Brabefen.Actions.Blocker
{
    /// <summary>Holds an action back while a condition (such as a busy server) lasts.</summary>
    public interface IActionBlocker
    {
        /// <summary>True while the action must wait.</summary>
        bool IsBlocking { get; }
    }
}
