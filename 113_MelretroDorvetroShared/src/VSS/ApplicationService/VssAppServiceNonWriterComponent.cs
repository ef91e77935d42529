/*
 * Serializable non-writer backup component for one service application. It holds the application's
 * id, name and category text, plus two lists of writer components for its databases and child
 * objects that callers fill after construction.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    [Serializable]
    public class VssAppServiceNonWriterComponent : VssNonWriterComponent
    {
        private readonly Guid m_Id;
        private readonly string m_Name;
        private readonly List<VssWriterComponent> m_DatabaseComponent;
        private readonly List<VssWriterComponent> m_ChildComponents;
        private readonly string m_ServiceAppCategory;
        public Guid Id
        {
            get
            {
                return m_Id;
            }
        }
        public string ApplicationServiceName
        {
            get { return m_Name; }
        }
        public List<VssWriterComponent> DatabaseComponent
        {
            // Both lists are returned by reference, so callers add to them directly; only the list
            // fields themselves are readonly.
            get { return m_DatabaseComponent; }
        }

        public List<VssWriterComponent> ChildComponents
        {
            get
            {
                return this.m_ChildComponents;
            }
        }

        public string ParentDisplayName
        {
            get
            {
                // Returns the category string given to the constructor.
                return this.m_ServiceAppCategory;
            }
        }

        /// <summary>
        /// The name goes both to the base constructor and to m_Name, and the two lists start empty.
        /// </summary>
        public VssAppServiceNonWriterComponent(Guid id, string name, string serviceAppCategory)
            : base(name, string.Empty, true, true)
        {
            m_Id = id;
            m_Name = name;
            m_ServiceAppCategory = serviceAppCategory;
            m_DatabaseComponent = new List<VssWriterComponent>();
            m_ChildComponents = new List<VssWriterComponent>();
        }

    

        
    }
}
