namespace Brabefen.ContentAnalysis.Utility
{
    /// <summary>
    /// OData response holding an array of values
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ODataResponseHelper<T>
    {
        public T[] Value { get; set; }
    }
}
