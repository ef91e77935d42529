using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Server.RESTApi
{
    /// <summary>The error body a REST call answers with.</summary>
    [DataContract]
    public class RESTErrorInfo
    {
        public RESTErrorInfo(int code, string message, string detail)
        {
            Code = code;
            Message = message;
            Detail = detail;
        }

        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Detail { get; set; }
    }
}
