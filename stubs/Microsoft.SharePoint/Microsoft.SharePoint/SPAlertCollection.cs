// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPAlertCollection : System.Collections.Generic.List<SPAlert>
    {
        /// <summary>A new alert of this collection; <see cref="SPAlert.Update"/> stores it.</summary>
        public SPAlert Add() { return new SPAlert(this); }
    }
}
