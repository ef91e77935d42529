// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The web services of a farm, also found by id.</summary>
    public class SPWebServiceCollection : System.Collections.Generic.List<SPWebService>
    {
        public SPWebServiceCollection(SPFarm farm) : base(farm.Services.OfType<SPWebService>()) { }

        /// <summary>The web service with this id, or null.</summary>
        public SPWebService this[Guid id] { get { return this.FirstOrDefault(s => s.Id == id); } }
    }
}
