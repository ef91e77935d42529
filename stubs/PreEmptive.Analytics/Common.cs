// Plain stand-in for PreEmptive.Analytics.Common of the PreEmptive Analytics client (not served): the client's
// configuration, its logger contract and the extended keys (name/value tags) sent with a message.
using System;
using System.Collections.Generic;

namespace PreEmptive.Analytics.Common
{
    public interface ILogger
    {
        void LogError(string message);
        void LogInfo(string message);
        void LogWarning(string message);
    }

    public class Configuration
    {
        public Configuration(Guid companyId, Guid applicationId)
        {
            CompanyID = companyId;
            ApplicationID = applicationId;
        }

        public Guid CompanyID { get; }
        public Guid ApplicationID { get; }
        public bool UseSSL { get; set; }
        public string Endpoint { get; set; }
        public string CompanyName { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public bool OptIn { get; set; }
        public string InstanceID { get; set; }
    }

    /// <summary>Tags of a message; a key added again takes the newer value.</summary>
    public class ExtendedKeys : Dictionary<string, string>
    {
        public new void Add(string key, string value) => this[key] = value;
    }
}
