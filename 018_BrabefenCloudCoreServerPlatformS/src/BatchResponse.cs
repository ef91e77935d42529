/*
 * Data shapes for a batch reply: an overall error flag plus each sub-result's status code and
 * result text.
 */
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Platform.Salesforce
{
    internal class BatchResponse
    {
        public bool HasErrors { get; set; }
        public List<BatchResponseResult> Results { get; set; }
    }

    internal class BatchResponseResult
    {
        public int StatusCode { get; set; }
        public string Result { get; set; }
    }
}
