using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using System.Reflection;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public class ThreadSafeModel
    {
        #region Constants
        private readonly Dictionary<string, object[]> properties;
        
        private const int valueIndex = 0;
        private const int lockIndex = 1;

        #endregion

        #region Protected Constructor
        protected ThreadSafeModel()
        {
            properties = new Dictionary<string, object[]>();            
            Initialize();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Initializes properties
        /// </summary>
        private void Initialize()
        {
            PropertyInfo[] propertyInfo;
            propertyInfo = GetType().GetProperties();
            for (int count = 0; count < propertyInfo.Length; count++)
            {
                object value = null;
                properties.Add(propertyInfo[count].Name, new[] { value, new Object() });
            }
        }

        /// <summary>
        /// Gets the stored entry of given property name, or null when absent
        /// </summary>
        private object[] GetEntry(string propertyName)
        {
            lock (properties)
            {
                object[] entry;
                properties.TryGetValue(propertyName, out entry);
                return entry;
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Gets the value of given property name in a thread safe manner
        /// </summary>
        /// <typeparam name="T">Type of the property</typeparam>
        /// <param name="propertyName">Name of the property</param>
        /// <returns>Value of the property in given type.Returns null on failure</returns>
        protected T GetProperty<T>(string propertyName)
        {
            object[] entry = GetEntry(propertyName);
            if (entry == null)
                return default(T);

            lock (entry[lockIndex])
            {
                return entry[valueIndex] == null ? default(T) : (T)entry[valueIndex];
            }
        }

        /// <summary>
        /// sets new value for given property name in a thread safe manner
        /// </summary>
        /// <typeparam name="T">Type of the property</typeparam>
        /// <param name="propertyName">Name of the proprty</param>
        /// <param name="value">New value of the property</param>
        protected void SetProperty<T>(string propertyName, T value)
        {
            object[] entry;
            lock (properties)
            {
                if (!properties.TryGetValue(propertyName, out entry))
                {
                    properties.Add(propertyName, new object[] { value, new Object() });
                    return;
                }
            }

            lock (entry[lockIndex])
            {
                entry[valueIndex] = value;
            }
        }
        #endregion

        
    }
}
