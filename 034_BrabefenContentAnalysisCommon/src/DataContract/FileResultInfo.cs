/*
 * Groups a job's list of FileResult entries under the job's string identifier.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class FileResultInfo
    {
        public string JobID { get; set; }
        public List<FileResult> FileResults { get; set; }
    }
}
