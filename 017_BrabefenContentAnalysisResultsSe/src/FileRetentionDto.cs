/*
 * Holds one file's retention details: its integer id, storage Guid, tenant and type, plus separate
 * nullable retention timestamps for the file itself and its matches.
 */
using System;

namespace Brabefen.ContentAnalysis.ResultsService.Client.Contracts
{
    public class FileRetentionDto
    {
        public int FileId { get; set; }

        public Guid StorageId { get; set; }

        public DateTime? FileRetention { get; set; }

        public DateTime? MatchesRetention { get; set; }

        public string Tenant { get; set; }

        public string FileType { get; set; }
    }
}
