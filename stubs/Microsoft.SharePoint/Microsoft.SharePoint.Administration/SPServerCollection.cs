// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The servers of a farm; adding one joins it to the farm.</summary>
    public class SPServerCollection : Collection<SPServer>
    {
        private readonly SPFarm m_farm;

        public SPServerCollection(SPFarm farm) : base(farm.ServerList) { m_farm = farm; }

        protected override void InsertItem(int index, SPServer item)
        {
            item.Farm = m_farm;
            base.InsertItem(index, item);
        }
    }
}
