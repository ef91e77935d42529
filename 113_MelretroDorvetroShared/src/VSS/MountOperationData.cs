/*
 * Holds the settings and bookkeeping for mounting databases: SQL server, staging path, how many
 * mounted databases to keep, a size limit, an auth token, the selected content databases and lists
 * of operation ids grouped by request. The constructor builds every collection, so the collection
 * accessors never return null. AddRelatedRequestId, GetRelatedRequestIds and
 * RemoveRelatedRequestIds share one dictionary keyed by mount request id. Ids are appended over
 * time, read back, and dropped all together by key.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.VSS
{

    
    [Serializable]
    public class MountOperationData
    {

        private string _sqlServerName;
        public string SQLServerName
        {
            get { return _sqlServerName; }
            set { _sqlServerName = value; }
        }


        private string _stagingPath;
        public string StagingPath
        {
            get { return _stagingPath; }
            set { _stagingPath = value; }
        }

        private int _mountedDatabasesToKeep;
        public int MountedDatabasesToKeep
        {
            get { return _mountedDatabasesToKeep; }
            set { _mountedDatabasesToKeep = value; }
        }

        private double _DatabaseSizeLimit;
        public double DatabaseSizeLimit
        {
            get { return _DatabaseSizeLimit; }
            set { _DatabaseSizeLimit = value; }

        }

        private AuthToken _authToken;
        public AuthToken AuthToken
        {
            get { return _authToken; }
            set { _authToken = value; }
        }

        /// <summary>
        /// The property has no setter, but the dictionary it returns can still be changed by
        /// callers.
        /// </summary>
        private readonly IDictionary<string, List <Guid>> _cdbMountOperations;
        public IDictionary<string, List <Guid>> CdbMountOperations
        {
            get { return _cdbMountOperations; }
        }

        private readonly List<string> _contentDbsSelected;
        public List<string> ContentDbsSelected
        {
            get { return _contentDbsSelected; }
        }

        /// <summary>
        /// This is a public readonly field, so the dictionary reference cannot be replaced. Its
        /// entries can still be changed directly, without going through the three methods below.
        /// </summary>
        public readonly Dictionary<Guid, List<Guid>> _MountRelatedOperationsByRequest;

        public MountOperationData()
        {
            _cdbMountOperations = new Dictionary<string, List<Guid>>();
            _contentDbsSelected = new List<string>();
            // The size limit starts at 0 and the keep count starts at 1 until callers overwrite
            // them through the properties.
            _DatabaseSizeLimit = 0;
            _mountedDatabasesToKeep = 1;
            _MountRelatedOperationsByRequest = new Dictionary<Guid, List<Guid>>();
        }

        public void AddRelatedRequestId(Guid mountRequestId, Guid relatedRequestId)
        {
            List<Guid> relatedIds;
            // The list is created and stored on first use, so later calls for the same key append
            // to it. The same related id can be added twice.
            if(! _MountRelatedOperationsByRequest.TryGetValue(mountRequestId, out relatedIds))
            {
                relatedIds = new List<Guid>();
                _MountRelatedOperationsByRequest[mountRequestId] = relatedIds;
            }

            relatedIds.Add(relatedRequestId);
        }

        public List<Guid> GetRelatedRequestIds(Guid mountRequestId)
        {
            List<Guid> relatedIds;
            // An unknown key gets a new empty list that is not stored, so adding to it does not
            // change the map. A known key returns the stored list itself, so changes to it show up
            // in later calls.
            if (!_MountRelatedOperationsByRequest.TryGetValue(mountRequestId, out relatedIds))
            {
                relatedIds = new List<Guid>();
            }

            return relatedIds;
        }

        public void RemoveRelatedRequestIds(Guid mountRequestId)
        {
            // Removing a key that was never added does nothing.
            if (_MountRelatedOperationsByRequest.ContainsKey(mountRequestId))
                _MountRelatedOperationsByRequest.Remove(mountRequestId);
        }
        
    }

}
