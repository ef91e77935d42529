/*
 * Tracks one granular content search: the pattern, metadata and starting node it runs against, its
 * state and timing, the backup service handling it, and the resulting content tree. The
 * constructor queues the search with a new Id and uses the current local time as StartTime. The
 * two helpers read Result and State to report progress.
 */
using System;
using Melretro.Dorvetro.Shared.ContentDB;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class GranularSearch
    {
		public Guid Id { get; set; }
        public String Regex { get; set; }
		public SpContentMetadata Metadata { get; set; }
		public SpContentNode SearchNode { get; set; }
		public DateTime? StartTimeParameter { get; set; }
		public DateTime? EndTimeParameter { get; set; }
        public SpContentTree Result { get; set; }
        public OperationStatusCode State { get; set; }
        public bool RequestedByConsole { get; set; }

        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }

        public Uri BackupServiceUri { get; set; }
        public BackupServer BackupServiceServer { get; set; }
        public DateTime? LastHeartBeat { get; set; }

        public Guid FarmId { get; set; }

        public GranularSearch(string regex, SpContentMetadata metadata, SpContentNode searchNode, Guid farmId, bool requestedByConsole = true)
		{
			Regex = regex;
			Metadata = metadata;
			SearchNode = searchNode;
			State = OperationStatusCode.Queued;
			StartTimeParameter = null;
			EndTimeParameter = null;
			Result = null;
			RequestedByConsole = requestedByConsole;
			StartTime = DateTime.Now;
			EndTime = null;
			Id = Guid.NewGuid();
			BackupServiceUri = null;
			BackupServiceServer = null;
            FarmId = farmId;
		}

        /// <summary>
        /// Returns -1 when there is no result yet and 0 when the result has no root or no sub-node
        /// list. Otherwise it returns the number of the root's direct sub-nodes; deeper nodes are
        /// not counted.
        /// </summary>
        public int AmountOfSearchResultItems()
        {
            int searchResultItems = 0;
            
            if (Result == null)
                searchResultItems = -1;
            else
            {
                if (Result.Root != null && Result.Root.SubNodes != null)
                {
                    searchResultItems = Result.Root.SubNodes.Count;
                }
            }
            
            return searchResultItems;
        }

        /// <summary>
        /// Every status code other than Processing and Queued, whatever it is, counts as finished.
        /// </summary>
        public bool IsSearchFinished()
        {
            return State != OperationStatusCode.Processing && State != OperationStatusCode.Queued;
        }
    }
}
