/*
 * A plain data holder that pairs a file name and status with a dictionary of string parameters.
 */
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.FileSubmitService.Models
{
    public class FileStatusDto
    {
        public string FileName { get; set; }

        public string Status { get; set; }

        public Dictionary<string, string> Parameters { get; set; }
    }
}
