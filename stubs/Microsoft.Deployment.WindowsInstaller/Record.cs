// Plain stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller (Windows Installer's records, not served).
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>Fields 1..FieldCount, and field 0, the format string.</summary>
    public class Record : IDisposable
    {
        private readonly object[] m_fields;

        public Record() : this(0) { }

        public Record(int fieldCount) { m_fields = new object[fieldCount + 1]; }

        public Record(params object[] fields) : this(fields.Length) { Array.Copy(fields, 0, m_fields, 1, fields.Length); }

        public int FieldCount { get { return m_fields.Length - 1; } }

        /// <exception cref="ArgumentOutOfRangeException">The field is not 0..FieldCount.</exception>
        public object this[int field]
        {
            get { Check(field); return m_fields[field]; }
            set { Check(field); m_fields[field] = value; }
        }

        public string FormatString
        {
            get { return (string)m_fields[0] ?? string.Empty; }
            set { m_fields[0] = value; }
        }

        private void Check(int field)
        {
            if (field < 0 || field > FieldCount) throw new ArgumentOutOfRangeException("field");
        }

        public void Dispose() { }
    }
}
