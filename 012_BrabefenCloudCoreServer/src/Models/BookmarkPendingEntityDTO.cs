/*
 * Row of BookmarksPendingTable: Id is the key and holds the workflow bookmark's identifier, JobId
 * links the bookmark to its job, and Payload keeps the data as a string.
 */
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("BookmarksPendingTable")]
    [DataContract]
    public class BookmarkPendingEntityDTO : SimpleTenantDataEntity
    {
        public BookmarkPendingEntityDTO()
        {

        }

        /// <summary>
        /// The WF Bookmark Object, NOT the JobId.
        /// </summary>
        [DataMember]
        [SqlKey]
        public Guid Id { get; set; }

        [DataMember]
        public Guid JobId { get; set; }

        [DataMember]
        public string Payload { get; set; }
        
    }
}
