namespace Brabefen.Cloud.Core.Interfaces
{
    /// <summary>
    /// Declaration of the ContentRejectionHandler delegate, that can be attached to ContentRejected event seen on IExtendedLocationAdapter Interface.
    /// </summary>
    /// <remarks>
    /// All adapters needs to implement this event to allow Content rejection to be handled by ARC or any other consumer of the adapter.
    /// </remarks>
    public delegate void ContentRejectionHandler(object sender, ContentRejectionEventArgs args);
}
