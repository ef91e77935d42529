// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm's services; adding a service joins it to the farm.</summary>
    public class SPServiceCollection : Collection<SPService>
    {
        private readonly SPFarm m_farm;

        internal SPServiceCollection(SPFarm farm) { m_farm = farm; }

        protected override void InsertItem(int index, SPService item)
        {
            item.Farm = m_farm;
            base.InsertItem(index, item);
        }

        /// <summary>The first service of type T with the given name; an empty name matches any (an unnamed one first). Null when none.</summary>
        public T GetValue<T>(string name) where T : SPService
        {
            return this.OfType<T>().OrderBy(s => s.Name == name ? 0 : 1).FirstOrDefault(s => string.IsNullOrEmpty(name) || s.Name == name);
        }
    }
}
