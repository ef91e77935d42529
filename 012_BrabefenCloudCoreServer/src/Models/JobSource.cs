/*
 * Describes where a job reads its data from: a connection id, a location, an optional list of
 * config options and an optional user id to act as. Both argument-taking constructors first run
 * the parameterless one, which calls Reset to set every field to a default. They then reject a
 * missing connection id or location before storing anything. The implicit string conversion builds
 * a readable label from the location and user, and ToString returns that same text.
 */
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>
    /// base class for migration source config objects.
    /// </summary>
    public class JobSource : ISourceConfig
    {

        #region ivars
        private ILocation _location;
        /// <summary>
        /// Reset sets this to a new empty list, but the options constructor stores whatever it is
        /// given, including null.
        /// </summary>
        private IList<IConfigOption> _configOptions;
        private String _asUserId;
        /// <summary>
        /// Null means no connection has been set.
        /// </summary>
        private Guid? _connectionId;
        #endregion ivars

        #region Properties
        /// <summary>
        /// <b>Deprecated:</b> Setting this will initalize the ConnectionId field to the Connection's Id,
        ///                    however this property is no longer used to obtain the value and will not return
        ///                    a value, with no intent of supporting this property moving forward.
        /// </summary>
        [Obsolete("Connection property is deprecated, use ConnectionId instead.", true)]
        public ICloudConnection Connection
        {
            // The getter always returns null. Because Obsolete is marked as an error, any compiled
            // use of this property fails to build.
            get { return null; }
            set
            {
                // The connection's Id is copied only when no id is set yet, so an id that was
                // already assigned takes priority.
                if(null != value && !_connectionId.HasValue)
                {
                    _connectionId = value.Id;
                }
            }
        }

        /// <summary>
        /// Identifier representing key for connection.
        /// </summary>
        public Guid? ConnectionId
        {
            get { return _connectionId; }
            set { _connectionId = value; }
        }

        public ILocation Location
        {
            get { return _location; }
            set { _location = value; }
        }
        public IList<IConfigOption> ConfigOptions
        {
            get { return _configOptions; }
            set { _configOptions = value; }
        }
        public string AsUserId
        {
            get { return _asUserId; }
            set { _asUserId = value; }
        }
        #endregion Properties

        #region Constructors
        public JobSource()
        {
            Reset();
        }
        /// <summary>
        /// The connection id and location must both be present or an ArgumentNullException is
        /// thrown. Config options keep the empty list that Reset created.
        /// </summary>
        public JobSource(Guid? connectionId, ILocation location, String asUserId = null)
            : this()
        {
            if (!connectionId.HasValue)
                throw new ArgumentNullException("connectionId");

            if (null == location)
                throw new ArgumentNullException("location");

            _connectionId = connectionId;
            _location = location;
            _asUserId = asUserId;
        }
        public JobSource(Guid? connectionId, ILocation location, IList<IConfigOption> options, string asUserId=null)
            : this()
        {
            if (!connectionId.HasValue)
                throw new ArgumentNullException("connectionId");

            if (null == location)
                throw new ArgumentNullException("location");

            _connectionId = connectionId;
            _location = location;
            // The list is stored as passed; a null argument replaces the empty list from Reset.
            _configOptions = options;
            _asUserId = asUserId;
        }
        #endregion Constructors

        /// <summary>
        /// Clears every field, including the connection id. The options field gets a new empty list
        /// instead of clearing the old one, so any list that was previously assigned is left
        /// unchanged.
        /// </summary>
        public void Reset()
        {
            _location = null;
            _configOptions = new List<IConfigOption>();
            _asUserId = null;
            _connectionId = null;
        }

        #region operators
        public static implicit operator string(JobSource source)
        {
            // A null source or null location gives placeholder text instead of throwing.
            if (null == source)
                return "[JobSource NULL]";

            if (null == source.Location)
                return "[JobSource.Location NULL]";

            String resourceId = source.Location.Id;
            // For these four platforms the location's Name is shown as the resource identifier in
            // place of its Id.
            if (source.Location.Platform == PlatformType.SDrive || source.Location.Platform == PlatformType.TontoDrive || source.Location.Platform == PlatformType.SalesForce || source.Location.Platform == PlatformType.Exchange)
            {
                resourceId = source.Location.Name;
            }
            // An empty or null Name shows as "N/A". Example: Name "Reports", platform SDrive,
            // AsUserId "u1" gives "'Reports' (Reports on SDrive) for u1".
            String result = String.Format("'{0}' ({1} on {2})",
                                       String.IsNullOrEmpty(source.Location.Name) ? "N/A" : source.Location.Name,
                                       resourceId,
                                       source.Location.Platform);

            if (!String.IsNullOrEmpty(source.AsUserId))
            {
                result = String.Format("{0} for {1}", result, source.AsUserId);
            }

            return result;
        }

		public override string ToString()
		{
			// The cast invokes the implicit string operator above.
			return (string) this;
		}
        #endregion operators
    }
}
