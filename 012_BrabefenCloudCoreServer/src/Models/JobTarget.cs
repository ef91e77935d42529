/*
 * JobTarget describes one end of a route as an ISourceConfig: a connection Id, a location on that
 * connection, optional config options and an optional user to act as. Both constructors first run
 * Reset through this(), then throw ArgumentNullException when the connection Id or location is
 * missing. The text form names the location and its platform, and Route's display string reaches
 * it through ToString.
 */
using System;
using System.Collections.Generic;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class JobTarget : ISourceConfig
    {
        private Core.Interfaces.ILocation _location;
        
        private IList<Core.Interfaces.IConfigOption> _configOptions;

        private string _asUserId;

        private Guid? _connectionId;


        /// <summary>
        /// Any reference to this property in code fails the build, because the Obsolete error flag
        /// is true. The getter returns null. The setter copies the connection's Id into
        /// ConnectionId only when none is set yet, so an explicit ConnectionId takes precedence.
        /// </summary>
        [Obsolete("Connection property is deprecated, use ConnectionId instead.",true)]
        public ICloudConnection Connection
        {
            get { return null; }
            set
            {
                if ((value != null) && !_connectionId.HasValue)
                    _connectionId = value.Id;
            }
        }

        public Guid? ConnectionId
        {
            get { return _connectionId; }
            set { _connectionId = value; }
        }
        public Core.Interfaces.ILocation Location
        {
            get { return _location; }
            set { _location = value; }
        }
        public IList<Core.Interfaces.IConfigOption> ConfigOptions
        {
            get { return _configOptions; }
            set { _configOptions = value; }
        }
        public string AsUserId
        {
            get { return _asUserId; }
            set { _asUserId = value; }
        }

        public JobTarget()
        {
            this.Reset();
        }

        public JobTarget(Guid? connectionId, ILocation location, string asUserId = null)
            : this()
        {
            if (!connectionId.HasValue) throw new ArgumentNullException(nameof(connectionId));
            if (null == location) throw new ArgumentNullException(nameof(location));
            _connectionId = connectionId;
            _location = location;
            _asUserId = asUserId;
        }

        /// <summary>
        /// Unlike the other constructor, this one replaces the empty list from Reset with the
        /// options exactly as passed.
        /// </summary>
        public JobTarget(Guid? connectionId, ILocation location, IList<IConfigOption> options, string asUserId = null)
            : this()
        {
            if (!connectionId.HasValue) throw new ArgumentNullException(nameof(connectionId));
            if (null == location) throw new ArgumentNullException(nameof(location));
            _connectionId = connectionId;
            _location = location;
            _configOptions = options;
            _asUserId = asUserId;
        }

        public void Reset()
        {
            _location = null;
            _configOptions = new List<IConfigOption>();
            _asUserId = null;
            _connectionId = null;
        }

        /// <summary>
        /// A null target, location or connection Id each produce a bracketed marker instead of
        /// throwing. For SharePoint, OneDrive and Office 365 user platforms, the location's Name is
        /// shown in place of its Id. An empty Name shows as [Root], and a non-empty AsUserId
        /// appends "for" and the user. Example: Name Docs, Id 42 on another platform, AsUserId u1
        /// gives 'Docs' (42 on that platform) for u1.
        /// </summary>
        public static implicit operator string(JobTarget target)
        {
            if (null == target) return "[JobTarget NULL]";
            if (null == target.Location) return "[JobTarget.Location NULL]";
            if (!target.ConnectionId.HasValue) return "[JobTarget.ConnectionId NULL]";
            var resourceId = target.Location.Id;
            switch (target.Location.Platform)
            {
                case Core.Interfaces.Constants.PlatformType.SharePointOnline:
                case Core.Interfaces.Constants.PlatformType.SharePointOnPremises:
                case Core.Interfaces.Constants.PlatformType.OneDrive:
                case Core.Interfaces.Constants.PlatformType.Office365User:
                    resourceId = target.Location.Name;
                    break;
            }
            var res = $"'{(string.IsNullOrEmpty(target.Location.Name) ? "[Root]" : target.Location.Name)}' ({resourceId} on {target.Location.Platform})";
            if (!string.IsNullOrEmpty(target.AsUserId)) res = $"{res} for {target.AsUserId}";
            return res;
        }

        public override string ToString()
        {
            return (string)this;
        }
    }
}
