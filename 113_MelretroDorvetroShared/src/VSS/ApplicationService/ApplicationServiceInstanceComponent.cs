/*
 * Serializable description of one service-application instance as read from the configuration
 * database: its fixed id and name, class name, parent text and properties XML. It also holds the
 * databases, child components and key/value details that the helper attaches after construction.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    [Serializable]
    public class ApplicationServiceInstanceComponent
    {
        /// <summary>
        /// Id, name and the dependency list are readonly; the list's contents can still grow, and
        /// GetInstanceDependencies and GetSearchDependencies append to it.
        /// </summary>
        private readonly Guid _id;
        private readonly string _name;
        private string _className;
        private string _parentClassName;
        private string _xml;
        private List<ApplicationDatabase> _databases;
        private readonly List<ApplicationServiceComponent> _dependencies;
        /// <summary>
        /// Keyed by the ApplicationServicesConstants key names such as FarmId, BuildVersion,
        /// ApplicationPoolName and SearchAdminId. Values are Guid or string depending on the key,
        /// so readers must cast.
        /// </summary>
        private IDictionary<string, Object> _additionalInformation;

        public Guid Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string ClassName
        {
            get { return _className; }
            set { _className = value; }
        }

        public string ParentClassName
        {
            get { return _parentClassName; }
            set { _parentClassName = value; }
        }

        public string Xml
        {
            get { return _xml; }
            set { _xml = value; }
        }

        /// <summary>
        /// Databases and AdditionalInformation have setters, and assigning null would make the
        /// helper's later Add calls throw NullReferenceException.
        /// </summary>
        public List<ApplicationDatabase> Databases
        {
            get { return _databases; }
            set { _databases = value; }
        }

        public List<ApplicationServiceComponent> Dependencies
        {
            get { return _dependencies; }
        }

        public IDictionary<string, Object> AdditionalInformation
        {
            get { return _additionalInformation; }
            set { _additionalInformation = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">id of the component</param>
        /// <param name="name">name of the compoenent</param>
        /// <param name="className">class name of the component</param>
        /// <param name="parentClassName">parent class name of the component</param>
        /// <param name="xml">xml</param>
        public ApplicationServiceInstanceComponent(Guid id, string name, string className, string parentClassName,
                                                   string xml)
        {
            _id = id;
            _name = name;
            _className = className;
            _parentClassName = parentClassName;
            _xml = xml;
            // Every collection is created here, so callers can Add right after construction
            // without null checks.
            _databases = new List<ApplicationDatabase>();
            _dependencies = new List<ApplicationServiceComponent>();
            _additionalInformation = new Dictionary<string, Object>();
        }
        
    }
}
