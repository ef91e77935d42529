using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// The management service refuses a backup service that holds no valid licence (thrown to the backup
    /// service's heartbeat), and the backup service refuses licensed work while it is unlicensed.
    /// </summary>
    [Serializable]
    public class LicensingException : Exception
    {
        public LicensingException(string message) : base(message) { }

        protected LicensingException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
