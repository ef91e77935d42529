/*
 * One result string with an optional score and a list of FileContentTypeInfo entries.
 */
using System.Collections.Generic;

namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class ResultInfo
    {
        public string Result { get; set; }

        public int? Score { get; set; }

        public List<FileContentTypeInfo> ContentTypes { get; set; }
    }
}
