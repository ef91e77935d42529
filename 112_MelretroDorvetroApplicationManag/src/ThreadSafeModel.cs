using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared;
using System.Threading;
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
            if (!properties.ContainsKey(propertyName))
                return default(T);

            object propertyLock = properties[propertyName][lockIndex];
            Monitor.Enter(propertyLock);
            T result;
            try
            {
                result = (T)properties[propertyName][valueIndex];
            }
            finally
            {
                Monitor.Exit(propertyLock);
            }

            return result;
        }

        /// <summary>
        /// sets new value for given property name in a thread safe manner
        /// </summary>
        /// <typeparam name="T">Type of the property</typeparam>
        /// <param name="propertyName">Name of the proprty</param>
        /// <param name="value">New value of the property</param>
        protected void SetProperty<T>(string propertyName, T value)
        {
            if (!properties.ContainsKey(propertyName))
            {
                object[] toAdd = new object[] { value, new Object() };
                object propertyLock = toAdd[lockIndex];
                Monitor.Enter(propertyLock);
                try
                {
                    if (!properties.ContainsKey(propertyName))
                        properties.Add(propertyName, toAdd);
                }
                finally
                {
                    Monitor.Exit(propertyLock);
                }
            }
            else
            {
                object propertyLock = properties[propertyName][lockIndex];
                Monitor.Enter(propertyLock);
                
                try
                {
                    properties[propertyName][valueIndex] = value;
                }
                finally
                {
                    Monitor.Exit(propertyLock);
                }
            }
        }
        #endregion

        
    }
}
