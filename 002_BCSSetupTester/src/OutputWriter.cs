using System;
using System.Text;

namespace BCSSetupTester
{
    /// <summary>
    /// Collects the tool's output lines from any thread; the form's timer reads Content.
    /// </summary>
    public class OutputWriter
    {
        private static readonly OutputWriter s_instance = new OutputWriter();
        private readonly StringBuilder m_content = new StringBuilder();

        public static OutputWriter Instance { get { return s_instance; } }

        public event EventHandler ContentChanged;

        public string Content
        {
            get { lock (m_content) return m_content.ToString(); }
        }

        /// <summary>Appends one line; with arguments the text is a format string.</summary>
        public static void WriteOutput(string format, params object[] args)
        {
            s_instance.Change(sb => sb.AppendLine(args == null || args.Length == 0 ? format : string.Format(format, args)));
        }

        public static void WriteSeperater()
        {
            WriteOutput(new string('-', 60));
        }

        public static void ClearOutput()
        {
            s_instance.Change(sb => sb.Clear());
        }

        private void Change(Action<StringBuilder> change)
        {
            lock (m_content) change(m_content);
            var handler = ContentChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
