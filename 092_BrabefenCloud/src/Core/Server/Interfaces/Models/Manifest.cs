/*
 * Builds a serializable tree describing content to move. A Manifest holds one root element,
 * containers hold child elements, leaves hold file versions and comments, and comments hold
 * replies. Every add method sets the child's Parent before storing it, and every remove clears it,
 * so the tree can be walked upward as well as down. Children sit in concurrent dictionaries keyed
 * by LocationId, so several threads can fill one tree at once. The whole tree is written and read
 * as XML by one shared DataContractSerializer built for Manifest.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using System.Linq;

namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    /// <summary>
    /// Every concrete type that may appear anywhere under the root has to be listed here.
    /// DataContractSerializer cannot read a type it was not told about, even one nested deep in the
    /// tree.
    /// </summary>
    [KnownType(typeof(ManifestContainer))]
    [KnownType(typeof(ManifestLeaf))]
    [KnownType(typeof(ManifestComment))]
    [KnownType(typeof(ManifestVersion))]
    [KnownType(typeof(Server.Models.CloudFolder))]
    [KnownType(typeof(Server.Models.CloudFile))]
    [KnownType(typeof(Server.Models.CloudUser))]
    [KnownType(typeof(Server.Models.CloudFileVersion))]
    [KnownType(typeof(Server.Models.CloudComment))]
    [KnownType(typeof(CloudMailbox))]
    [KnownType(typeof(CloudGroup))]
    [KnownType(typeof(PlatformSecurityPrincipal))]
    [KnownType(typeof(PlatformRole))]
    [KnownType(typeof(PlatformPermission))]
    [KnownType(typeof(PlatformSecurityDescriptor))]
    [DataContract]
    public class Manifest : ManifestElement
    {
        /// <summary>
        /// Created once and reused by both ToXml and FromXml. Because it is built for Manifest, it
        /// picks up the KnownType list above.
        /// </summary>
        private static DataContractSerializer _serializer = new DataContractSerializer(typeof(Manifest));
        
        /// <summary>
        /// The field is serialized directly, so the Root setter does not run when a manifest is
        /// read back.
        /// </summary>
        [DataMember]
        private ManifestElement _root;

        [DataMember]
        public string RelatedResourceType { get; set; }
        [DataMember]
        public string RelatedLocationId { get; set; }
        [DataMember]
        public Guid ConnectionId { get; set; }
        [DataMember]
        public string RouteId { get; set; }
        public ManifestElement Root
        {
            get
            {
                return _root;
            }
            set
            {
                // Assigning a non-null Root also points that element's Parent at this manifest.
                // Assigning null only clears the field and leaves the old root's Parent as it was.
                _root = value;
                if (_root != null)
                    _root.Parent = this;
            }
        }

        /// <summary>
        /// Writes to the caller's stream and flushes the writer; the writer is never disposed, so
        /// the stream stays open and stays the caller's to close.
        /// </summary>
        public void ToXml(Stream stm)
        {
            XmlWriter writer = XmlWriter.Create(stm);
            _serializer.WriteObject(writer, this);
            writer.Flush();
        }

        /// <summary>
        /// The stream must hold XML written with these same data contracts, or ReadObject throws
        /// instead of returning.
        /// </summary>
        public static Manifest FromXml(Stream xmlStream)
        {
            return (Manifest)_serializer.ReadObject(xmlStream);
        }
    }

    /// <summary>
    /// IsReference makes the serializer write each instance once and refer to it by id elsewhere,
    /// so an element reachable from several places keeps one identity.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ManifestComment : ManifestElement
    {
        /// <summary>
        /// Replies are keyed by LocationId, so two replies with the same location Id cannot both be
        /// stored.
        /// </summary>
        [DataMember]
        ConcurrentDictionary<string, ManifestComment> _replies = new ConcurrentDictionary<string, ManifestComment>();

        /// <summary>
        /// loc must not be null. Its Id becomes the key a parent stores this element under.
        /// </summary>
        public ManifestComment(ILocation loc)
        {
            Entity = loc;
            LocationId = (loc.Id);
        }

        public IReadOnlyDictionary<string, ManifestComment> Replies
        {
            get
            {
                // Returns a copy taken at call time, so later adds and removes do not show in it.
                return new Dictionary<string, ManifestComment>(_replies);
            }
        }

        public bool AddReply(ManifestComment child)
        {
            if (child == null)
                return false;
            // Parent is set even when TryAdd then returns false because that LocationId is already
            // present.
            child.Parent = this;
            return _replies.TryAdd(child.LocationId, child);
        }

        public bool RemoveReply(ManifestComment child)
        {
            if (child == null)
                return false;
            // Parent is cleared before the lookup, so it ends up null even when no reply was
            // stored under that key.
            child.Parent = null;
            return _replies.TryRemove(child.LocationId, out child);
        }
    }

    [DataContract(IsReference = true)]
    public class ManifestContainer : ManifestElement
    {
        /// <summary>
        /// Placeholder RelatedLocationId that every new container starts with until a caller sets
        /// the real one.
        /// </summary>
        public static readonly string UnknownLocationId = "???";
        [DataMember]
        ConcurrentDictionary<string, ManifestElement> _children = new ConcurrentDictionary<string, ManifestElement>();

        public ManifestContainer(ILocation loc)
        {
            Entity = loc;
            LocationId = loc.Id;
            RelatedLocationId = UnknownLocationId;
        }
        public ManifestContainer(ILocation loc, IPlatformSecurityDescriptor permissions)
            :this(loc)
        {
            Permissions = permissions;
        }

        public IReadOnlyDictionary<string, ManifestElement> Children
        {
            get
            {
                return new Dictionary<string, ManifestElement>(_children);
            }
        }

        /// <summary>
        /// Any ManifestElement can be a child, including nested containers. Returns false for null
        /// or when that LocationId is already taken.
        /// </summary>
        public bool AddChild(ManifestElement child)
        {
            if (child == null)
                return false;
            child.Parent = this;
            // A null LocationId makes TryAdd throw ArgumentNullException.
            return _children.TryAdd(child.LocationId, child);
        }

        public bool RemoveChild(ManifestElement child)
        {
            if (child == null)
                return false;
            child.Parent = null;
            return _children.TryRemove(child.LocationId, out child);
        }

        [DataMember]
        public string RelatedResourceType { get; set; }
        [DataMember]
        public string RelatedLocationId { get; set; }
    }

    [DataContract(IsReference = true)]
    public class ManifestLeaf : ManifestElement
    {
        /// <summary>
        /// Keyed by LocationId followed by the Version string, so one location can hold many
        /// versions. For example, LocationId "f1" with Version "3" gives the key "f13".
        /// </summary>
        [DataMember]
        ConcurrentDictionary<string, ManifestVersion> _versions = new ConcurrentDictionary<string, ManifestVersion>();
        [DataMember]
        ConcurrentDictionary<string, ManifestComment> _comments = new ConcurrentDictionary<string, ManifestComment>();

        public ManifestLeaf(ILocation loc)
        {
            Entity = loc;
            LocationId = loc.Id;
        }
        public ManifestLeaf(ILocation loc, IPlatformSecurityDescriptor permissions)
            :this(loc)
        {
            Permissions = permissions;
        }

        [DataMember]
        public string RelatedLocationId { get; set; }

        public IEnumerable<ManifestVersion> Versions
        {
            get
            {
                // Sorted newest first by the CloudFileVersion's Created time. A version with no
                // Entity sorts as DateTime.MinValue and so comes last.
                return _versions.Values.OrderByDescending(mv =>
                {
                    DateTime s = DateTime.MinValue;
                    if (mv.Entity != null)
                    {
                        DateTime? ms = (mv.Entity as Server.Models.CloudFileVersion).Created;
                        // The sort is lazy, so this throws only when the sequence is enumerated,
                        // not when the property is read.
                        if (!ms.HasValue)
                            throw new InvalidOperationException("Can't sort Versions list chronologically because of missing Created timestamp value.");
                        s = ms.Value;
                    }
                    return s;
                });
            }
        }

        /// <summary>
        /// Add a ManifestVersion object as a child of this object.
        /// The CloudFileVersion (i.e., as the Entity) should always be non-NULL AND 
        /// at least the Version prop should be set as this is used to index the list of versions.
        /// </summary>
        public bool AddVersion(ManifestVersion child)
        {
            if (child == null)
                return false;
            child.Parent = this;
            // The payload Id is also required. The check runs after Parent has been set, so a
            // rejected child still points at this leaf.
            if (child.Entity == null || String.IsNullOrEmpty((child.Entity as Server.Models.CloudFileVersion).Id) || String.IsNullOrEmpty((child.Entity as Server.Models.CloudFileVersion).Version))
                throw new InvalidOperationException("Cannot add ManifestVersion w/o a populated CloudFileVersion as the Entity payload.");
            return _versions.TryAdd(child.LocationId + (child.Entity as Server.Models.CloudFileVersion).Version, child);
        }

        public bool RemoveVersion(ManifestVersion child)
        {
            if (child == null)
                return false;
            child.Parent = null;
            ManifestVersion oldmv = null;
            // Rebuilds the LocationId-plus-Version key used by AddVersion, so the child's Entity
            // must still carry the Version it was added with.
            return _versions.TryRemove(child.LocationId + (child.Entity as Server.Models.CloudFileVersion).Version, out oldmv);
        }

        public IEnumerable<ManifestComment> Comments
        {
            get
            {
                // Sorted oldest first by Created. A comment with no Entity sorts as
                // DateTime.MinValue, and a null Created sorts ahead of every real date because
                // null compares lowest.
                return _comments.Values.OrderBy(mc =>
                {
                    DateTime? s = DateTime.MinValue;
                    if (mc.Entity != null)
                        s = (mc.Entity as Server.Models.CloudComment).Created;
                    return s;
                });
            }
        }
        public bool AddComment(ManifestComment child)
        {
            if (child == null)
                return false;
            child.Parent = this;
            // Only the payload Id is checked; the dictionary key is still the ManifestComment's
            // LocationId.
            if (child.Entity == null || String.IsNullOrEmpty((child.Entity as Server.Models.CloudComment).Id))
                throw new InvalidOperationException("Cannot add ManifestComment w/o a populated CloudComment.Id as the Entity payload.");
            return _comments.TryAdd(child.LocationId, child);
        }

        public bool RemoveComment(ManifestComment child)
        {
            if (child == null)
                return false;
            child.Parent = null;
            return _comments.TryRemove(child.LocationId, out child);
        }

        [DataMember]
        public string RelatedResourceType { get; set; }
    }

    [DataContract(IsReference = true)]
    public class ManifestVersion : ManifestElement
    {
        public ManifestVersion(ILocation loc)
        {
            Entity = loc;
            LocationId = (loc.Id);
        }
    }

}
