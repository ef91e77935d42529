using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup
{
    public enum RequestStatus
    {
        Ok,
        Error
    }

    /// <summary>
    /// Outcome of a request a provider runs against SharePoint (service application backup or restore):
    /// its status and, per component that failed, the error.
    /// </summary>
    public sealed class SPRequestResult
    {
        private readonly Dictionary<string, string> failedComponents = new Dictionary<string, string>();

        public SPRequestResult(RequestStatus status)
        {
            Status = status;
        }

        public RequestStatus Status { get; set; }

        public IDictionary<string, string> FailedComponents { get { return failedComponents; } }

        public void AddFailedComponent(string componentName, string errorMessage)
        {
            failedComponents[componentName] = errorMessage;
        }
    }
}
