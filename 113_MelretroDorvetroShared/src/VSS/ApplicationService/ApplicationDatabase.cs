/*
 * Serializable record of one database found for an instance: its object id, its name, and a third
 * string that the helper fills with the object's properties XML.
 */
using System;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    /// <summary>
    /// Holds database info
    /// </summary>
    [Serializable]
    public class ApplicationDatabase
    {       
        public Guid Id { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseType { get; set; }

        public ApplicationDatabase(Guid guid, string db, string type)
        {
            Id = guid;
            DatabaseName = db;
            DatabaseType = type;
        }

  
    }
}
