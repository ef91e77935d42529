/*
 * Mutable implementation of ILocation, used as the dictionary value type in JobLocationsDto's
 * queue. Each property reads and writes its own backing field without checks. Extra metadata lives
 * in a protected dictionary that outside code can change only through AddProperty and
 * RemoveProperty and can read through the read-only Properties view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Scm.Portal.Controllers.ViewModels
{
    public class LocationDto : ILocation
    {

        #region Fields

        private string _id;
        private string _name;
        private string _login;
        private bool _isContainer;
        private long _size;
        private DateTimeOffset? _created;
        private DateTimeOffset? _lastModified;
        private PlatformType _platform;
        private PlatformResourceType _resourceType;
        /// <summary>
        /// Stays null until a caller assigns it, because nothing in this class creates the list.
        /// </summary>
        private List<string> _parentReference;
        private string _resourceUrl;
        private bool _isDeleted;
        private string _userId;
        /// <summary>
        /// Protected, so derived types can use it directly. Keys use Dictionary's default ordinal
        /// comparison, so "Key" and "key" are different entries, and a null id throws in the
        /// methods below.
        /// </summary>
        protected Dictionary<string, object> _properties = new Dictionary<string, object>();

        #endregion Fields

        #region ILocation Properties

        [Key]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Login
        {
            get { return _login; }
            set { _login = value; }
        }

        public bool IsContainer
        {
            get { return _isContainer; }
            set { _isContainer = value; }
        }

        public long Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public DateTimeOffset? Created
        {
            get { return _created; }
            set { _created = value; }
        }

        public DateTimeOffset? LastModified
        {
            get { return _lastModified; }
            set { _lastModified = value; }
        }

        public PlatformType Platform
        {
            get { return _platform; }
            set { _platform = value; }
        }

        public PlatformResourceType ResourceType
        {
            get { return _resourceType; }
            set { _resourceType = value; }
        }

        [DataMember]
        public List<string> ParentReference
        {
            get { return _parentReference; }
            set { _parentReference = value; }
        }

        public string ResourceUrl
        {
            get { return _resourceUrl; }
            set { _resourceUrl = value; }
        }

        [DataMember]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }

        public string UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }

        public IReadOnlyDictionary<string, object> Properties
        {
            // Each read creates a new wrapper over the live dictionary rather than a copy. A view
            // obtained earlier therefore reflects later AddProperty and RemoveProperty calls.
            get { return new ReadOnlyDictionary<string, object>(_properties); }
        }

        /// <summary>
        /// Unlike the other members, this property has no explicit backing field, and it starts out
        /// null.
        /// </summary>
        public string ResourceTypeId { get ; set ; }

        public void AddProperty(string id, object value)
        {
            // Works as an upsert, so a repeated id never throws. For example, AddProperty("a", 1)
            // followed by AddProperty("a", 2) leaves a single entry whose value is 2.
            if (_properties.ContainsKey(id))
            {
                _properties[id] = value;
            }
            else
            {
                _properties.Add(id, value);
            }
        }

        public bool RemoveProperty(string id)
        {
            // Returns false instead of throwing when the id is absent. True means an entry was
            // actually removed.
            if (_properties.ContainsKey(id))
            {
                _properties.Remove(id);
                return true;
            }
            return false;
        }

        #endregion ILocation Properties


    }
}
