/*
 * An in-memory IDataRecord over a name-to-value dictionary, so code that maps rows from a data
 * record can read values that did not come from a database. Field ordinals follow the dictionary's
 * enumeration order, so GetName(i), GetValue(i) and the typed getters refer to the same entry
 * while the dictionary is unchanged. The typed getters unbox directly, so the stored type must
 * match exactly: a boxed int read through GetInt64 throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Storage
{
    internal class FauxDataRecord : IDataRecord
    {
        /// <summary>
        /// Holds the caller's dictionary itself, so later changes to it show through this record.
        /// </summary>
        private Dictionary<string, Object> _fields { get; set; }

        internal FauxDataRecord(Dictionary<string, object> fields)
        {
            Guard.ArgumentNotNull(fields,"fields");
            this._fields = fields;

        }

        public object this[int i]
        {
            get
            {
                // Copies the values to a new array on every call; an out-of-range i throws
                // IndexOutOfRangeException.
                var t = this._fields.Values;
                return t.ToArray()[i];
            }
        }

        public object this[string name]
        {
            get
            {
                // A name not in the dictionary throws KeyNotFoundException; lookups use the
                // dictionary's own comparer.
                return this._fields[name];
            }
        }

        public int FieldCount
        {
            get
            {
                return this._fields.Count;
            }
        }

        public string GetName(int i)
        {
            // ElementAt walks the dictionary from the start, so each ordinal read costs time
            // proportional to i.
            return this._fields.ElementAt(i).Key;
        }

        public bool GetBoolean(int i)
        {
            return (bool)this._fields.ElementAt(i).Value;
        }
        public byte GetByte(int i)
        {
            return (byte)this._fields.ElementAt(i).Value;
        }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            var data = (byte[])this._fields.ElementAt(i).Value;
            // A null buffer asks only for the total length of the stored byte array.
            if (buffer == null) return data.Length;
            // Copies as many bytes as fit both the request and what remains after fieldOffset:
            // with 10 bytes, offset 8 and length 5, min(5, 2) gives 2. An offset past the end goes
            // negative and is clamped to 0, so nothing is copied.
            var count = (int)Math.Max(0, Math.Min(length, data.Length - fieldOffset));
            if (count > 0) Array.Copy(data, fieldOffset, buffer, bufferoffset, count);
            return count;
        }
        public char GetChar(int i)
        {
            return (char)this._fields.ElementAt(i).Value;
        }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            var text = (string)this._fields.ElementAt(i).Value;
            if (buffer == null) return text.Length;
            // Same clamping as GetBytes, counted in characters of the stored string.
            var count = (int)Math.Max(0, Math.Min(length, text.Length - fieldoffset));
            if (count > 0) text.CopyTo((int)fieldoffset, buffer, bufferoffset, count);
            return count;
        }

        public int GetOrdinal(string name)
        {
            throw new NotImplementedException();
        }

        public IDataReader GetData(int i)
        {
            throw new NotImplementedException();
        }

        public int GetValues(object[] values)
        {
            throw new NotImplementedException();
        }

        public decimal GetDecimal(int i)
        {
            return (decimal)this._fields.ElementAt(i).Value;
        }

        public string GetDataTypeName(int i)
        {
            // A null value has no type, so this method and GetFieldType throw
            // NullReferenceException for it.
            return this._fields.ElementAt(i).Value.GetType().Name;
        }
        public DateTime GetDateTime(int i)
        {
            return (DateTime)this._fields.ElementAt(i).Value;
        }

        public double GetDouble(int i)
        {
            return (double)this._fields.ElementAt(i).Value;
        }

        public Type GetFieldType(int i)
        {
            return this._fields.ElementAt(i).Value.GetType();
        }

        public float GetFloat(int i)
        {
            return (float)this._fields.ElementAt(i).Value;
        }
        public Guid GetGuid(int i)
        {
            return (Guid)this._fields.ElementAt(i).Value;
        }

        public short GetInt16(int i)
        {
            return (short)this._fields.ElementAt(i).Value;
        }
        public int GetInt32(int i)
        {
            return (int)this._fields.ElementAt(i).Value;
        }
        public long GetInt64(int i)
        {
            return (long)this._fields.ElementAt(i).Value;
        }
        public string GetString(int i)
        {
            return (string)this._fields.ElementAt(i).Value;
        }

        public object GetValue(int i)
        {
            return this._fields.ElementAt(i).Value;
        }

        public bool IsDBNull(int i)
        {
            // Only a null entry counts as DB null; a stored DBNull.Value reports false here.
            return this._fields.ElementAt(i).Value == null;
        }
    }
}
