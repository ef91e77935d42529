/*
 * Pairs a source and a target endpoint with string properties. The bag is serialized under the
 * name Properties, while the public Properties member is left out of serialization and only offers
 * a read-only view. Besides replacing the bag, changes go through AddProperty, RemoveProperty and
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Client.JobService.Models
{
    [DataContract]
    public class JobSubmissionRouteDTO
    {
        [DataMember (Name = "Properties")]
        public ODataPropertyBag<string> _properties { get; set; }

        public JobSubmissionRouteDTO()
        {
            // Reset creates the bag, so later members can rely on it being non-null unless
            // _properties is set to null.
            Reset();
        }

        [DataMember]
        public JobSubmissionEndPointDTO source { get; set; }

        [DataMember]
        public JobSubmissionEndPointDTO target { get; set; }

        [IgnoreDataMember]
        public IReadOnlyDictionary<string, string> Properties
        {
            get
            {
                // Wraps the bag instead of copying it, so later AddProperty calls show in a view
                // already handed out.
                return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(this._properties);
            }
        }

        public void Reset()
        {
            if(this._properties is null) { this._properties = new ODataPropertyBag<string>(); }
            this._properties.Clear();
        }

        public void AddProperty(string propertyName, string value)
        {
            // Overwrites an existing key or adds a new one, so repeated calls with the same key
            // never clash.
            if (this._properties.ContainsKey(propertyName))
            {
                this._properties[propertyName] = value;
            }
            else
            {
                this._properties.Add(propertyName, value);
            }
        }

        public bool RemoveProperty(System.String key)
        {
            bool wasRemoved = false;
            if (this._properties.ContainsKey(key))
            {
                this._properties.Remove(key);
                wasRemoved = true;
            }
            return wasRemoved;
        }
    }
}
