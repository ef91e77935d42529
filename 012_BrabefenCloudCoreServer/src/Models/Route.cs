/*
 * Route ties a source config to a target config, with an optional manifest path and the metadata,
 * filters and transforms that apply between them. The known types allow the polymorphic configs
 * and list items to be serialized. The three lists are serialized through private properties and
 * exposed as read-only views that storage ignores. Changes go through Add and Remove methods that
 * share two generic helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    [KnownType(typeof(JobSource))]
    [KnownType(typeof(JobTarget))]
    [KnownType(typeof(CloudConnection))]
    [KnownType(typeof(CloudFolder))]
    [KnownType(typeof(CloudFile))]
    [KnownType(typeof(CloudUser))]
    [KnownType(typeof(Interfaces.Models.CloudMailbox))]
    [KnownType(typeof(ConfigOption))]
    public class Route
    {
        private Guid _id;
        [DataMember]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _manifestPath = null;
        [DataMember]
        public string ManifestPath
        {
            get { return _manifestPath; }
            set { _manifestPath = value; }
        }

        private ISourceConfig _sourceConfig;
        [DataMember]
        public ISourceConfig SourceConfig
        {
            get { return _sourceConfig; }
            set { _sourceConfig = value; }
        }

        private ISourceConfig _targetConfig;
        [DataMember]
        public ISourceConfig TargetConfig
        {
            get { return _targetConfig; }
            set { _targetConfig = value; }
        }

        private List<Metadata> _metadata;
        [DataMember]
        private List<Metadata> _MetadataRW
        {
            get { return _metadata; }
            set { _metadata = value; }
        }

        private List<IFilter> _filters;
        [DataMember]
        private List<IFilter> _FiltersRW
        {
            get { return _filters; }
            set { _filters = value; }
        }

        private List<ITransform> _transforms;
        [DataMember]
        private List<ITransform> _TransformsRW
        {
            get { return _transforms; }
            set { _transforms = value; }
        }

        /// <summary>
        /// Read-only wrappers over the live lists, so they reflect later Add and Remove calls.
        /// </summary>
        [StorageIgnore]
        public IReadOnlyList<Metadata> Metadata { get { return _metadata.AsReadOnly(); } }

        [StorageIgnore]
        public IReadOnlyList<IFilter> Filters { get { return _filters.AsReadOnly(); } }

        [StorageIgnore]
        public IReadOnlyList<ITransform> Transforms { get { return _transforms.AsReadOnly(); } }

        public Route()
        {
            this.Reset();
        }

        /// <summary>
        /// A new Id is generated only when the current one is Guid.Empty, so resetting a route
        /// keeps its identity. All other fields are cleared. Afterwards all three lists exist and
        /// are empty: metadata gets a new list, while filters and transforms reuse theirs.
        /// </summary>
        public void Reset()
        {
            if (_id == Guid.Empty)
                _id = Guid.NewGuid();
            _manifestPath = null;
            _sourceConfig = null;
            _targetConfig = null;
            _metadata = null;
            if (null == _filters) _filters = new List<IFilter>();
            _filters.Clear();
            if (null == _transforms) _transforms = new List<ITransform>();
            _transforms.Clear();
            if (null == _metadata) _metadata = new List<Metadata>();
            _metadata.Clear();
        }

        public bool AddFilter(IFilter filter)
        {
            return AddToList(_filters, filter);
        }

        public bool RemoveFilter(IFilter filter)
        {
            return RemoveFromList(_filters, filter);
        }

        public bool AddTransform(ITransform transform)
        {
            return AddToList(_transforms, transform);
        }

        public bool RemoveTransform(ITransform transform)
        {
            return RemoveFromList(_transforms, transform);
        }

        public bool AddMetadata(Metadata metadata)
        {
            return AddToList(_metadata, metadata);
        }

        public bool RemoveMetadata(Metadata metadata)
        {
            return RemoveFromList(_metadata, metadata);
        }

        /// <summary>
        /// Rejects null and any item Contains already finds, using the item type's equality.
        /// Returns true only when the item was added.
        /// </summary>
        private bool AddToList<T>(IList<T> list, T item)
        {
            bool ret = true;

            if (null == item || list.Contains(item))
                ret = false;
            else
                list.Add(item);

            return ret;
        }

        /// <summary>
        /// Returns true only when the item was present and Remove reports success.
        /// </summary>
        private bool RemoveFromList<T>(IList<T> list, T item)
        {
            bool ret = true;

            if (null == item)
                ret = false;

            if (list.Contains(item))
                ret = list.Remove(item);
            else
                ret = false;

            return ret;
        }

        /// <summary>
        /// Joins the source and target texts with "to", using N/A for a null route or a missing
        /// side. For example, a route with only a target gives N/A to and then the target's text.
        /// </summary>
        public static implicit operator string(Route route)
        {
            if (null == route) return "N/A";
            return $"{(null == route.SourceConfig ? "N/A" : route.SourceConfig.ToString())} to {(null == route.TargetConfig ? "N/A" : route.TargetConfig.ToString())}";
        }

        public override string ToString()
        {
            return (string)this;
        }
    }
}
