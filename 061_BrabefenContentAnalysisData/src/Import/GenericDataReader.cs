using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// Reads a list of model rows for SqlBulkCopy: one record per item, one column per public field of T
    /// </summary>
    public class GenericDataReader<T> : IDataReader where T : class
    {
        private readonly IEnumerator<T> _rows;
        private readonly FieldInfo[] _fields = typeof(T).GetFields();
        private bool _closed;

        public GenericDataReader(IEnumerable<T> rows)
        {
            _rows = rows.GetEnumerator();
        }

        public int FieldCount => _fields.Length;
        public bool Read() => !_closed && _rows.MoveNext();
        public object GetValue(int i) => _fields[i].GetValue(_rows.Current) ?? DBNull.Value;
        public string GetName(int i) => _fields[i].Name;
        public int GetOrdinal(string name) => Array.FindIndex(_fields, f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        public Type GetFieldType(int i) => Nullable.GetUnderlyingType(_fields[i].FieldType) ?? _fields[i].FieldType;
        public string GetDataTypeName(int i) => GetFieldType(i).Name;
        public bool IsDBNull(int i) => GetValue(i) == DBNull.Value;
        public object this[int i] => GetValue(i);
        public object this[string name] => GetValue(GetOrdinal(name));

        public int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }

        public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i));
        public byte GetByte(int i) => Convert.ToByte(GetValue(i));
        public char GetChar(int i) => Convert.ToChar(GetValue(i));
        public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i));
        public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i));
        public double GetDouble(int i) => Convert.ToDouble(GetValue(i));
        public float GetFloat(int i) => Convert.ToSingle(GetValue(i));
        public Guid GetGuid(int i) => (Guid)GetValue(i);
        public short GetInt16(int i) => Convert.ToInt16(GetValue(i));
        public int GetInt32(int i) => Convert.ToInt32(GetValue(i));
        public long GetInt64(int i) => Convert.ToInt64(GetValue(i));
        public string GetString(int i) => Convert.ToString(GetValue(i));
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
        public IDataReader GetData(int i) => throw new NotSupportedException();

        public int Depth => 0;
        public bool IsClosed => _closed;
        public int RecordsAffected => -1;
        public DataTable GetSchemaTable() => null;
        public bool NextResult() => false;
        public void Close() => _closed = true;
        public void Dispose() => Close();
    }
}
