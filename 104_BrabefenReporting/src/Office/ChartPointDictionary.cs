using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Brabefen.Reporting.Office
{
    /// <summary>
    /// IDictionary implementation that provides an event which will be raised when the dictionary changes.
    /// </summary>
    public class ChartPointDictionary : IDictionary<string, double>
    {
        /// <summary>
        /// Event delegate used to raise events when the dictionary changes.
        /// </summary>
        /// <param name="key">Key parameter, for when ListChangedType is Added, Removed, or Changed</param>
        /// <param name="value">Double value of the action</param>
        /// <param name="type">Dictionary change type</param>
        public delegate void DictionaryChangedHandler(string key, double value, ListChangedType type);

        /// <summary>
        /// The event that can be raised by this dictionary when changes occur.
        /// </summary>
        public event DictionaryChangedHandler DictionaryChanged;

        /// <summary>
        /// Fires the DictionaryChanged event with the supplied parameters.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="type">determines type of interaction with dictionary</param>
        public void FireDictionaryChangedEvent(string key, double value, ListChangedType type)
        {
            if (DictionaryChanged != null) DictionaryChanged(key, value, type);
        }

        private Dictionary<string, double> m_dictionary = new Dictionary<string, double>();

        /// <summary>
        /// The construction for this class.  Internally uses a Dictionary&lt;string, double&gt; as the backing store for the dictionary, plus the event and event-related methods.
        /// </summary>
        public ChartPointDictionary()
        {
        }

        public void Add(string key, double value)
        {
            m_dictionary.Add(key, value);
            FireDictionaryChangedEvent(key, value, ListChangedType.ItemAdded);
        }

        public bool ContainsKey(string key)
        {
            return m_dictionary.ContainsKey(key);
        }

        public ICollection<string> Keys
        {
            get { return m_dictionary.Keys; }
        }

        public bool Remove(string key)
        {
            double m_value;
            if (!m_dictionary.TryGetValue(key, out m_value))
            {
                return false;
            }

            if (m_dictionary.Remove(key))
            {
                FireDictionaryChangedEvent(key, m_value, ListChangedType.ItemDeleted);
                return true;
            }

            return false;
        }

        public bool TryGetValue(string key, out double value)
        {
            return m_dictionary.TryGetValue(key, out value);
        }

        public ICollection<double> Values
        {
            get { return m_dictionary.Values; }
        }

        public double this[string key]
        {
            get
            {
                return m_dictionary[key];
            }
            set
            {
                bool m_existed = m_dictionary.ContainsKey(key);
                m_dictionary[key] = value;
                FireDictionaryChangedEvent(key, value, m_existed ? ListChangedType.ItemChanged : ListChangedType.ItemAdded);
            }
        }

        public void Add(KeyValuePair<string, double> item)
        {
            m_dictionary.Add(item.Key, item.Value);
            FireDictionaryChangedEvent(item.Key, item.Value, ListChangedType.ItemAdded);
        }

        public void Clear()
        {
            m_dictionary.Clear();
            FireDictionaryChangedEvent(null, 0.0, ListChangedType.ItemDeleted);
        }

        public bool Contains(KeyValuePair<string, double> item)
        {
            double m_value;
            return m_dictionary.TryGetValue(item.Key, out m_value) && m_value == item.Value;
        }

        public void CopyTo(KeyValuePair<string, double>[] array, int arrayIndex)
        {
            int m_arrIndex = arrayIndex;
            foreach (string m_key in m_dictionary.Keys)
            {
                array[m_arrIndex] = new KeyValuePair<string, double>(m_key, m_dictionary[m_key]);
                ++m_arrIndex;
            }
        }

        public int Count
        {
            get { return m_dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<string, double> item)
        {
            double m_value;
            if (m_dictionary.TryGetValue(item.Key, out m_value) && m_value == item.Value
                && m_dictionary.Remove(item.Key))
            {
                FireDictionaryChangedEvent(item.Key, item.Value, ListChangedType.ItemDeleted);
                return true;
            }

            return false;
        }

        public IEnumerator<KeyValuePair<string, double>> GetEnumerator()
        {
            return m_dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_dictionary.GetEnumerator();
        }
    }
}
