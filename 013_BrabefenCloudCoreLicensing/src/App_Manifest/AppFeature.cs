/*
 * Serializable feature entry for an app manifest, carrying an id, name, description and hidden
 * flag. The constructor calls Reset, so a new instance starts with an empty Guid, null texts and
 * Hidden set to false.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppFeature : IAppFeature
    {
        private Guid _id;
        private string _name;
        private string _description;
        private bool _hidden;

        public AppFeature()
        {
            Reset();
        }

        [DataMember]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [DataMember]
        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        /// <summary>
        /// Sets every field to its default. Id stays Guid.Empty until assigned, so a caller that
        /// needs a real identifier must set it.
        /// </summary>
        private void Reset()
        {
            _id = Guid.Empty;
            _name = null;
            _description = null;
            _hidden = false;
        }
    }
}
