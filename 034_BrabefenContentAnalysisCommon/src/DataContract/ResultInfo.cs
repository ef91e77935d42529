/*
 * One profile's outcome for a file: result text, an optional score and the detected content types.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class ResultInfo
    {
        public String Profile { get; set; }

        public String Result { get; set; }

        public Nullable<int> Score { get; set; }

        public List<FileContentTypeInfo> ContentTypes { get; set; }
    }
}
