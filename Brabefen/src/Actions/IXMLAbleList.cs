using System.Collections;

namespace Brabefen.Actions
{
    /// <summary>The nodes an action runs on (source or target selection).</summary>
    public interface IXMLAbleList : IEnumerable
    {
        int Count { get; }
        object this[int index] { get; }
    }
}
