// Plain stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller (Windows Installer's session, not served):
// the installer's part is played by the code that builds the session, sets its properties and reads its messages.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>An install session: its properties (unset ones read as ""), its log, the messages sent to the installer's
    /// user interface and its database.</summary>
    public class Session
    {
        private readonly Dictionary<string, string> m_properties = new Dictionary<string, string>();

        public Session(Database database) { Database = database; }

        public string this[string property]
        {
            get { string value; return m_properties.TryGetValue(property, out value) ? value : string.Empty; }
            set { m_properties[property] = value ?? string.Empty; }
        }

        public Database Database { get; private set; }

        /// <summary>The lines written to the install log.</summary>
        public List<string> LogLines { get; } = new List<string>();

        /// <summary>The messages sent to the installer, in order.</summary>
        public List<KeyValuePair<InstallMessage, Record>> Messages { get; } = new List<KeyValuePair<InstallMessage, Record>>();

        public void Log(string msg) { LogLines.Add(msg); }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            if (record == null) throw new ArgumentNullException("record");
            Messages.Add(new KeyValuePair<InstallMessage, Record>(messageType, record));
            return MessageResult.OK;
        }
    }

    public enum ActionResult { Success, UserExit, Failure, Suspend, NotExecuted, SkipRemainingActions }

    public enum MessageResult { None = 0, OK = 1, Cancel = 2 }

    public enum InstallMessage
    {
        FatalExit = 0x00000000, Error = 0x01000000, Warning = 0x02000000, User = 0x03000000, Info = 0x04000000,
        ActionStart = 0x08000000, ActionData = 0x09000000, Progress = 0x0A000000,
    }

    /// <summary>Marks a method the installer calls as a custom action.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
