// Plain stand-in for Windows PowerShell 5.1's snap-in API (PSSnapInException, InitialSessionState.ImportPSSnapIn),
// which PowerShell Standard leaves out. No snap-ins are registered on this machine, so importing one fails as
// Windows PowerShell fails for a snap-in that is not installed.
using System.Runtime.Serialization;

namespace System.Management.Automation
{
    [Serializable]
    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message) { }
        protected PSSnapInException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class InitialSessionStateSnapIns
    {
        public static object ImportPSSnapIn(this InitialSessionState state, string name, out PSSnapInException warning)
        {
            warning = null;
            throw new PSArgumentException(string.Format("The Windows PowerShell snap-in '{0}' is not installed on this computer.", name));
        }
    }
}
