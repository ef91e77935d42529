/*
 * Serializable summary of a service application: id, name, type name and a list of associated
 * database names kept free of duplicates that differ only in case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    [Serializable]
    public class ServiceApplicationDescriptor
    {
        private readonly Guid m_Id;
        private readonly string m_Name;
        private readonly List<string> m_AsociatedDatabases;
        private readonly string m_TypeName;

        public Guid Id { get { return m_Id; } }
        public string Name { get { return m_Name; } }
        public List<string> AsociatedDatabases
        {
            // Returns a fresh copy, so edits to the returned list never reach the descriptor;
            // AddDatabase is the only way to add a name.
            get { return new List<string>(m_AsociatedDatabases); }
        }
        public string TypeName { get { return m_TypeName; } }

        public ServiceApplicationDescriptor(Guid id, string name, string typeName)
        {
            m_Id = id;
            m_Name = name;
            m_TypeName = typeName;
            m_AsociatedDatabases = new List<string>();
        }

        public void AddDatabase(string name)
        {
            // Case is ignored under the current culture: after AddDatabase("SearchDb"), a call to
            // AddDatabase("searchdb") leaves the list unchanged.
            if (m_AsociatedDatabases.Contains(name, StringComparer.CurrentCultureIgnoreCase))
                return;
            m_AsociatedDatabases.Add(name);
        }
    }
}
