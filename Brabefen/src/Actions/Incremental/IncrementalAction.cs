namespace Brabefen.Actions.Incremental
{
    /// <summary>An action that copies only what changed since its last run.</summary>
    public abstract class IncrementalAction<T> : Action<T> where T : ActionOptions
    {
    }
}
