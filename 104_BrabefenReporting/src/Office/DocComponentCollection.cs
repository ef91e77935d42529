using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// A collection of document components, IDocComponent, makes explicit remove and add calls on doc parts
    /// </summary>
    public class DocComponentCollection : IList<IDocComponent>
    {
        private List<IDocComponent> m_data = new List<IDocComponent>();

        /// <summary>
        /// Event which informs of list changed events, e.g., when the list is cleared.
        /// </summary>
        public event ListChangedEventHandler ListChangedEvent;
        private void FireListChangedEvent(ListChangedEventArgs largs)
        {
            if (ListChangedEvent != null)
                ListChangedEvent(this, largs);
        }

        /// <summary>
        /// Event which informs of items added, removed, or changed.
        /// </summary>
        public event Document.PartChangedHandler PartChangedEvent;
        private void FirePartChanged(OfficeDocPart part, ChangeType type)
        {
            if (PartChangedEvent != null) 
                PartChangedEvent(part, type);
        }

        /// <summary>
        /// Fires Added for each part; on a DocRelationsException fires Removed for the parts already added, then rethrows.
        /// </summary>
        private void FirePartsAdded(IList<OfficeDocPart> parts)
        {
            int i = 0;
            try
            {
                for (; i < parts.Count; i++)
                    FirePartChanged(parts[i], ChangeType.Added);
            }
            catch (DocRelationsException)
            {
                for (i--; i >= 0; i--)
                    FirePartChanged(parts[i], ChangeType.Removed);
                throw;
            }
        }

        /// <summary>
        /// Called when a part has changed.
        /// </summary>
        /// <param name="part">The office part that has changed.  If the change type is removed, the part must not have any changes listed.</param>
        /// <param name="type">The change/action that has occurred.</param>
        public void On_Part_Changed(OfficeDocPart part, ChangeType type)
        {
            FirePartChanged(part, type);
        }

        #region IList<IDocComponent> Members

        /// <summary>
        /// Gets the index of a certain doccomponent object in the collection.
        /// </summary>
        /// <param name="item">A reference to an IDocComponent to get the index of.</param>
        /// <returns>The location of the IDocComponent</returns>
        public int IndexOf(IDocComponent item)
        {
            return m_data.IndexOf(item);
        }

        /// <summary>
        /// Inserts a doc component at a given index.
        /// </summary>
        /// <param name="index">The index to insert teh element at.</param>
        /// <param name="item">The item to insert into the collection.</param>
        public void Insert(int index, IDocComponent item)
        {
            if(item != null)
            {
                m_data.Insert(index, item);
                try
                {
                    FirePartsAdded(item.GetParts());
                }
                catch (DocRelationsException)
                {
                    m_data.RemoveAt(index);
                    throw;
                }
                item.PartChanged += On_Part_Changed;
            }
        }

        /// <summary>
        /// Removes the item at a given index.
        /// </summary>
        /// <param name="index">The location to remove.</param>
        public void RemoveAt(int index)
        {
            IDocComponent item = index >= 0 && index < m_data.Count ? m_data[index] : null;
            if (item != null)
                item.PartChanged -= On_Part_Changed;
            m_data.RemoveAt(index);
            IList<OfficeDocPart> parts = item.GetParts();
            foreach (OfficeDocPart part in parts)
                FirePartChanged(part, ChangeType.Removed);
        }

        /// <summary>
        /// Gets or sets item at an index.
        /// </summary>
        /// <param name="index">Index to set or get the item at in the collection.</param>
        /// <returns>Document Component at a given index.</returns>
        public IDocComponent this[int index]
        {
            get
            {
                return m_data[index];
            }
            set
            {
                IDocComponent oldValue = m_data[index];
                IList<OfficeDocPart> parts = oldValue.GetParts();
                foreach (OfficeDocPart part in parts)
                    FirePartChanged(part, ChangeType.Removed);
                try
                {
                    FirePartsAdded(value.GetParts());
                }
                catch (DocRelationsException)
                {
                    parts = oldValue.GetParts();
                    foreach (OfficeDocPart part in parts)
                        FirePartChanged(part, ChangeType.Added);
                    throw;
                }
                if(oldValue != null)
                    oldValue.PartChanged -= On_Part_Changed;
                m_data[index] = value;
                if(value != null)
                    value.PartChanged += On_Part_Changed;
            }
        }

        #endregion

        #region ICollection<IDocComponent> Members

        /// <summary>
        /// Adds a doc component to the collection.
        /// </summary>
        /// <param name="item">Docomponent to add</param>
        public void Add(IDocComponent item)
        {
            if (item != null)
            {
                FirePartsAdded(item.GetParts());
                item.PartChanged += On_Part_Changed;
                m_data.Add(item);
            }
        }

        /// <summary>
        /// Adds a range to the collection.
        /// </summary>
        /// <param name="iDocs"></param>
        public void AddRange(IEnumerable<IDocComponent> iDocs)
        {
            foreach (IDocComponent component in iDocs)
                Add(component);
        }

        /// <summary>
        /// Clears the collection firing relevant events on removing parts of individual contained components to inform doc relationship class.
        /// </summary>
        public void Clear()
        {
            foreach (IDocComponent component in m_data)
            {
                if (component != null)
                {
                    component.PartChanged -= On_Part_Changed;
                    IList<OfficeDocPart> parts = component.GetParts();
                    foreach (OfficeDocPart part in parts)
                        FirePartChanged(part, ChangeType.Removed);
                }
            }
            m_data.Clear();
            FireListChangedEvent(new ListChangedEventArgs(ListChangedType.ItemDeleted, - 1));
        }

        /// <summary>
        /// Checks the collection for the specified item.
        /// </summary>
        /// <param name="item">Item to look for in the collection.</param>
        /// <returns>True if the item is in the collection, false otherwise.</returns>
        public bool Contains(IDocComponent item)
        {
            return m_data.Contains(item);
        }

        /// <summary>
        /// Copies all items to a given array starting from a given index.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(IDocComponent[] array, int arrayIndex)
        {
            m_data.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// No public setter provided on count, but it is a property.
        /// </summary>
        public int Count
        {
            get { return m_data.Count; }
        }

        /// <summary>
        /// Is not readonly.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes an item from teh collection, returns true if anything was removed.
        /// </summary>
        /// <param name="item">Item to remove from the collection.</param>
        /// <returns>True if anything was removed from the collection, false otherwise.</returns>
        public bool Remove(IDocComponent item)
        {
            if (item != null)
                item.PartChanged -= On_Part_Changed;
            if(m_data.Remove(item))
            {
                IList<OfficeDocPart> parts = item.GetParts();
                foreach (OfficeDocPart part in parts)
                    FirePartChanged(part, ChangeType.Removed);
                return true;
            }
            return false;
        }

        #endregion

        #region IEnumerable<IDocComponent> Members

        public IEnumerator<IDocComponent> GetEnumerator()
        {
            return m_data.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_data.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Swaps the places of two IDocComponents in the collection.
        /// </summary>
        /// <param name="iIndexA"></param>
        /// <param name="iIndexB"></param>
        /// <returns></returns>
        public bool Swap(int iIndexA, int iIndexB)
        {
            if(iIndexA >= 0 && iIndexB >= 0)
            {
                IDocComponent temp = m_data[iIndexA];
                m_data[iIndexA] = m_data[iIndexB];
                m_data[iIndexB] = temp;
                return true;
            }
            return false;
        }

        public bool Swap(IDocComponent componentA, IDocComponent componentB)
        {
            return Swap(m_data.IndexOf(componentA), m_data.IndexOf(componentB));
        }

        /// <summary>
        /// Shifts an IDocComponent to a new position in the collection.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="iIndex"></param>
        /// <returns></returns>
        public bool Shift(IDocComponent component, int iIndex)
        {
            if (iIndex < 0 || iIndex >= m_data.Count)
                return false;
            if (!m_data.Remove(component))
                return false;
            m_data.Insert(iIndex, component);
            return true;
        }
    }//end of DocComponentCollection class
}//end of namespace Brabefen.Reporting.Office
