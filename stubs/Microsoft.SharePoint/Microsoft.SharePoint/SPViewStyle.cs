// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>A view style of a web (<see cref="SPWeb"/>.ViewStyles), applied to views by <see cref="SPView.ApplyStyle"/>.</summary>
    public class SPViewStyle
    {
        public SPViewStyle(int id, string title) { ID = id; Title = title; }

        public int ID { get; private set; }
        public string Title { get; set; }
    }
}
