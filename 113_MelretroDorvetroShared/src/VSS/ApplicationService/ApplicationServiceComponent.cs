/*
 * Holds a serializable description of an application service: a fixed id, name and XML text, a
 * settable class name, its instance components and a dictionary of extra values. Both constructors
 * start with an empty instance list and an empty dictionary, so callers can add to them at once.
 * The two-argument form leaves class name and XML null and copies the name into DisplayName. The
 * four-argument form leaves DisplayName null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.VSS.ApplicationService
{
    [Serializable]
    public class ApplicationServiceComponent
    {
        private readonly Guid _id;
        private readonly string _name;
        private string _className;
        private readonly string _xml;
        private List<ApplicationServiceInstanceComponent> _instances;
        private IDictionary<string, object> _additionalInformation;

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

        public string Xml
        {
            get { return _xml; }
        }

        public string ParentClassName { get; set; }

        public string DisplayName { get; set; }

        public bool ContainsDatabases
        {
            // True when at least one instance has a database. An empty list gives false, and a
            // null list assigned through Instances makes this throw.
            get { return _instances.Any(item => item.Databases.Count > 0); }
        }

        public List<ApplicationServiceInstanceComponent> Instances
        {
            get { return _instances; }
            set { _instances = value; }
        }

        public IDictionary<string, object> AdditionalInformation
        {
            get { return _additionalInformation; }
            set { _additionalInformation = value; }
        }

        public ApplicationServiceComponent(Guid id, string name, string className, string xml)
        {
            this._id = id;
            this._name = name;
            this._className = className;
            this._xml = xml;
            _instances = new List<ApplicationServiceInstanceComponent>();
            _additionalInformation = new Dictionary<string, object>();
        }

        public ApplicationServiceComponent(Guid guid, string name)
        {
            _id = guid;
            _name = name;
            _instances = new List<ApplicationServiceInstanceComponent>();
            _additionalInformation = new Dictionary<string, object>();
            // DisplayName starts out equal to the name only through this constructor.
            DisplayName = Name;
        }
    }
}
