/*
 * Plain data holder for one file's outcome, keyed by a string FileId, with a list of ResultInfo
 * entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class FileResult 
    {
        [Key]
        public string FileId { get; set; }

        public int WSFileId { get; set; }

        public string FileName { get; set; }

        public string Status { get; set; }

        public List<ResultInfo> Results { get; set; }
    }
}
