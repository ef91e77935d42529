// Stands in for Microsoft SQL Server, which is not on this machine: a TDS 7.4 listener on 127.0.0.1 that
// System.Data.SqlClient logs in to (no encryption, any user) and that runs SQL batches and sp_executesql calls on one
// SQLite database file (Mono.Data.Sqlite), with the few rewrites the T-SQL of 012's SqlTableStorage needs. The scripts
// named after the file run when the database file is new (e.g. 049_BrabefenCloudHierarchicalStorage/Schema/*.sql).
// An IDENTITY key is SQLite's INTEGER key, which numbers the rows (a bigint one AUTOINCREMENT); its values go out as int
// (bigint), as SQL Server sends them, from the table and from the views over it.
// Stored procedures: a script's CREATE PROCEDURE is kept in the file (table sys_procedures); an RPC call of it runs its
// body with the parameters, and SqlCommandBuilder.DeriveParameters (sp_procedure_params_100_managed) is answered from
// its parameter list. A table-valued parameter (of a type a script's CREATE TYPE ... AS TABLE declares, kept in sys_types)
// is a temporary table for the call, which the body reads under the parameter's name. A transaction holds the database
// for its session until COMMIT or ROLLBACK. SqlBulkCopy: its first query is answered from the table's columns, and the rows of
// the bulk load message after INSERT BULK go into the table.
//   mono SqlServerStandIn.exe <port> <database file> [script.sql ...]
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe <port> <database file> [script.sql ...]");
                Environment.Exit(2);
            }
            var file = Path.GetFullPath(args[1]);
            var isNew = !File.Exists(file);
            SqliteFunction.RegisterFunction(typeof(CharIndex));
            SqliteFunction.RegisterFunction(typeof(Concat));
            SqliteFunction.RegisterFunction(typeof(NewId));
            var db = new SqliteConnection("Data Source=" + file);
            db.Open();
            Sql.Execute(db, "CREATE TABLE IF NOT EXISTS sys_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT)", new Dictionary<string, object>());
            Sql.Execute(db, "CREATE TABLE IF NOT EXISTS sys_types (name TEXT PRIMARY KEY COLLATE NOCASE, columns TEXT)", new Dictionary<string, object>());
            if (isNew)
            {
                foreach (var script in args.Skip(2))
                {
                    Sql.Execute(db, File.ReadAllText(script), new Dictionary<string, object>());
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0] + " (" + file + ")");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, db).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>T-SQL's CHARINDEX(find, in), which SqlFilterVisitor writes for IndexOf.</summary>
    [SqliteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class CharIndex : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] is DBNull || args[1] is DBNull ? (object)DBNull.Value : Convert.ToString(args[1]).IndexOf(Convert.ToString(args[0]), StringComparison.OrdinalIgnoreCase) + 1;
        }
    }

    /// <summary>T-SQL's CONCAT(a, b, ...): the values as text, NULL as empty.</summary>
    [SqliteFunction(Name = "CONCAT", Arguments = -1, FuncType = FunctionType.Scalar)]
    public class Concat : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return string.Concat(args.Select(a => a is DBNull ? "" : Convert.ToString(a, CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>T-SQL's NEWID(): a new GUID, stored as the GUID parameters are (16 bytes).</summary>
    [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
    public class NewId : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return Guid.NewGuid().ToByteArray();
        }
    }

    internal class Result
    {
        public string[] Names;
        public Type[] Types;
        public List<object[]> Rows;
        public int Count;
        public bool HasCount;
    }

    internal static class Sql
    {
        private static readonly Regex InsertOutput = new Regex(@"^\s*DECLARE\s+(@\w+)\s+table\s*\(.*?\);\s*INSERT\s+INTO\s+(\S+)\s*(\(.*?\))\s*OUTPUT\s+(.*?)\s+INTO\s+\1\s+VALUES\s*(\(.*\))\s*;\s*SELECT\s+\*\s+FROM\s+\1\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*(?:CREATE\s+OR\s+ALTER|CREATE|ALTER)\s+PROC(?:EDURE)?\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(?:\s*BEGIN\b(.*)\bEND\s*;?\s*$|(.*))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Parameter = new Regex(@"(@\w+)\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?(?:\s*\(\s*(max|\d+)\s*(?:,\s*(\d+)\s*)?\))?(?:\s*=\s*('[^']*'|[^\s,)]+))?(\s+OUT(?:PUT)?\b)?", RegexOptions.IgnoreCase);
        private static readonly Regex CreateType = new Regex(@"^\s*CREATE\s+TYPE\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?\s+AS\s+TABLE\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DeleteLoop = new Regex(@"\bwhile\b.*?\bdelete\s+top\s*\(\s*\d+\s*\)\s*(from\s+.*?);.*\bselect\s+@\w+\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>The T-SQL forms 012's SqlTableStorage sends, in SQLite's terms (SQLite reads [names], @parameters,
        /// ROW_NUMBER() OVER(..) and the rest as they are).</summary>
        internal static string Rewrite(string sql)
        {
            var m = InsertOutput.Match(sql);
            if (m.Success)
            {
                var table = m.Groups[2].Value;
                sql = "INSERT INTO " + table + " " + m.Groups[3].Value + " VALUES " + m.Groups[5].Value + "; SELECT "
                    + Regex.Replace(m.Groups[4].Value, @"\bInserted\.", "", RegexOptions.IgnoreCase) + " FROM " + table + " WHERE rowid = last_insert_rowid()";
            }
            m = DeleteLoop.Match(sql);
            if (m.Success)
            {
                sql = "DELETE " + m.Groups[1].Value + "; SELECT changes()";
            }
            sql = Regex.Replace(sql, @"@@ROWCOUNT", "changes()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bbigint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)([^,]*?\bPRIMARY\s+KEY)", "INTEGER$1 AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        }

        private static IEnumerable<string> Split(string sql)
        {
            int start = 0;
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == ';') { yield return sql.Substring(start, i - start); start = i + 1; }
            }
            yield return sql.Substring(start);
        }

        internal static List<Result> Execute(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            var results = new List<Result>();
            sql = Regex.Replace(sql, @"('(?:[^']|'')*')|--[^\n]*", m => m.Groups[1].Value);
            foreach (var statement in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .SelectMany(chunk => CreateProcedure.IsMatch(chunk) ? new[] { chunk } : Split(Rewrite(chunk))).Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                var procedure = CreateProcedure.Match(statement);
                if (procedure.Success)
                {
                    Execute(db, "INSERT OR REPLACE INTO sys_procedures VALUES (@name, @parameters, @body)", new Dictionary<string, object>
                        { ["@name"] = procedure.Groups[1].Value, ["@parameters"] = procedure.Groups[2].Value, ["@body"] = procedure.Groups[3].Value + procedure.Groups[4].Value });
                    results.Add(new Result());
                    continue;
                }
                var type = CreateType.Match(statement);
                if (type.Success)
                {
                    Execute(db, "INSERT OR REPLACE INTO sys_types VALUES (@name, @columns)", new Dictionary<string, object> { ["@name"] = type.Groups[1].Value, ["@columns"] = type.Groups[2].Value });
                    results.Add(new Result());
                    continue;
                }
                if (Regex.IsMatch(statement, @"^SET\s", RegexOptions.IgnoreCase))
                {
                    results.Add(new Result());
                    continue;
                }
                using (var command = db.CreateCommand())
                {
                    command.CommandText = statement;
                    foreach (var p in parameters)
                    {
                        var used = Regex.Match(statement, Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase);
                        if (used.Success) command.Parameters.AddWithValue(used.Value, p.Value);
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        var result = new Result { Count = Math.Max(reader.RecordsAffected, 0), HasCount = reader.RecordsAffected >= 0 || reader.FieldCount > 0 };
                        if (reader.FieldCount > 0)
                        {
                            result.Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            // An IDENTITY key (SQLite's INTEGER, also through a view) goes out as int, a bigint one (AUTOINCREMENT) as bigint.
                            var schema = Enumerable.Range(0, reader.FieldCount).Any(i => reader.GetDataTypeName(i) == "INTEGER") ? reader.GetSchemaTable() : null;
                            result.Types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i) == "INTEGER" && !(bool)schema.Rows[i]["IsAutoIncrement"] ? typeof(int) : reader.GetFieldType(i)).ToArray();
                            result.Rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            for (int i = 0; i < result.Types.Length; i++)
                            {
                                result.Types[i] = Tds.Kind(result.Types[i] != typeof(object) ? result.Types[i] : result.Rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull))?.GetType());
                            }
                            result.Count = result.Rows.Count;
                        }
                        results.Add(result);
                    }
                }
            }
            return results;
        }

        /// <summary>The declared parameters of a stored procedure (name, type, size, scale, default, output), null if there is none.</summary>
        private static List<Match> Parameters(SqliteConnection db, string procedure, out string body)
        {
            body = null;
            var found = Execute(db, "SELECT parameters, body FROM sys_procedures WHERE name = @name", new Dictionary<string, object> { ["@name"] = procedure });
            if (found[0].Rows.Count == 0) return null;
            body = (string)found[0].Rows[0][1];
            return Parameter.Matches((string)found[0].Rows[0][0]).Cast<Match>().ToList();
        }

        /// <summary>Runs a stored procedure's body with the values given by name (the others take their default, else NULL).</summary>
        internal static List<Result> Call(SqliteConnection db, string procedure, List<KeyValuePair<string, object>> values)
        {
            var declared = Parameters(db, procedure, out var body) ?? throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
            var arguments = declared.ToDictionary(p => p.Groups[1].Value, p => values.Where(v => v.Key.Equals(p.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Value).DefaultIfEmpty(p.Groups[5].Success && !p.Groups[5].Value.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? p.Groups[5].Value.Trim('\'') : (object)DBNull.Value).First());
            var tables = new List<string>();
            try
            {
                foreach (var p in declared.Where(p => arguments[p.Groups[1].Value] is List<object[]>))
                {
                    var table = "tvp_" + p.Groups[1].Value.TrimStart('@');
                    var columns = Execute(db, "SELECT columns FROM sys_types WHERE name = @name", new Dictionary<string, object> { ["@name"] = p.Groups[2].Value })[0].Rows.Select(r => (string)r[0]).FirstOrDefault()
                        ?? throw new InvalidOperationException("Could not find table type '" + p.Groups[2].Value + "'.");
                    Execute(db, "CREATE TEMP TABLE [" + table + "] (" + columns + ")", new Dictionary<string, object>());
                    tables.Add(table);
                    var rows = (List<object[]>)arguments[p.Groups[1].Value];
                    if (rows.Count > 0) InsertRows(db, "INSERT INTO [" + table + "] VALUES (" + string.Join(", ", rows[0].Select((v, i) => "@c" + i)) + ")", rows);
                    body = Regex.Replace(body, Regex.Escape(p.Groups[1].Value) + @"\b", "[" + table + "]", RegexOptions.IgnoreCase);
                    arguments.Remove(p.Groups[1].Value);
                }
                return Execute(db, body, arguments);
            }
            finally
            {
                foreach (var table in tables) Execute(db, "DROP TABLE IF EXISTS temp.[" + table + "]", new Dictionary<string, object>());
            }
        }

        /// <summary>Runs one INSERT (its values @c0, @c1, ...) for each row, on one command.</summary>
        internal static void InsertRows(SqliteConnection db, string insert, List<object[]> rows)
        {
            using (var command = db.CreateCommand())
            {
                command.CommandText = insert;
                foreach (var row in rows)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < row.Length; i++) command.Parameters.AddWithValue("@c" + i, row[i]);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>sp_procedure_params_100_managed, as SqlCommandBuilder.DeriveParameters reads it: one row per parameter.</summary>
        internal static Result DeriveParameters(SqliteConnection db, string procedure)
        {
            var result = new Result { Names = new[] { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE", "TYPE_CATALOG_NAME", "TYPE_SCHEMA_NAME", "TYPE_NAME", "SS_DATETIME_PRECISION" },
                Types = new[] { typeof(string), typeof(short), typeof(short), typeof(int), typeof(short), typeof(short), typeof(string), typeof(string), typeof(string), typeof(short) }, Rows = new List<object[]>(), HasCount = true };
            foreach (var p in Parameters(db, procedure, out _) ?? new List<Match>())
            {
                var type = p.Groups[2].Value.Equals("numeric", StringComparison.OrdinalIgnoreCase) ? SqlDbType.Decimal : Enum.TryParse(p.Groups[2].Value, true, out SqlDbType t) ? t : SqlDbType.Structured;
                var text = type == SqlDbType.NVarChar || type == SqlDbType.VarChar || type == SqlDbType.NChar || type == SqlDbType.Char || type == SqlDbType.VarBinary || type == SqlDbType.Binary;
                result.Rows.Add(new object[] { p.Groups[1].Value, (short)(p.Groups[6].Success ? 2 : 1), (short)type,
                    text ? (p.Groups[3].Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? 0 : p.Groups[3].Success ? int.Parse(p.Groups[3].Value) : 1) : (object)DBNull.Value,
                    type == SqlDbType.Decimal ? (short)(p.Groups[3].Success ? int.Parse(p.Groups[3].Value) : 18) : (object)DBNull.Value,
                    type == SqlDbType.Decimal ? (short)(p.Groups[4].Success ? int.Parse(p.Groups[4].Value) : 0) : (object)DBNull.Value,
                    type == SqlDbType.Structured ? "ContentAnalysis" : null, type == SqlDbType.Structured ? "dbo" : null, type == SqlDbType.Structured ? p.Groups[2].Value : null, (short)7 });
            }
            result.Count = result.Rows.Count;
            return result;
        }
    }

    internal static class Tds
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const double SqlTick = TimeSpan.TicksPerSecond / 300.0;

        /// <summary>The column kinds sent back: uniqueidentifier, smallint, int, bigint, bit, datetime, float, varbinary(max), nvarchar(max).</summary>
        internal static Type Kind(Type t)
        {
            if (t == typeof(Guid) || t == typeof(long) || t == typeof(short) || t == typeof(bool) || t == typeof(DateTime) || t == typeof(byte[])) return t;
            if (t == typeof(int) || t == typeof(byte)) return typeof(int);
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return typeof(double);
            return typeof(string);
        }

        internal static void WriteTypeInfo(BinaryWriter w, Type t)
        {
            if (t == typeof(Guid)) w.Write(new byte[] { 0x24, 16 });
            else if (t == typeof(int)) w.Write(new byte[] { 0x26, 4 });
            else if (t == typeof(long)) w.Write(new byte[] { 0x26, 8 });
            else if (t == typeof(short)) w.Write(new byte[] { 0x26, 2 });
            else if (t == typeof(bool)) w.Write(new byte[] { 0x68, 1 });
            else if (t == typeof(DateTime)) w.Write(new byte[] { 0x6F, 8 });
            else if (t == typeof(double)) w.Write(new byte[] { 0x6D, 8 });
            else if (t == typeof(byte[])) { w.Write((byte)0xA5); w.Write((ushort)0xFFFF); }
            else { w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); }
        }

        internal static void WriteValue(BinaryWriter w, Type t, object v)
        {
            bool plp = t == typeof(string) || t == typeof(byte[]);
            if (v == null || v is DBNull)
            {
                if (plp) w.Write(ulong.MaxValue); else w.Write((byte)0);
                return;
            }
            if (t == typeof(Guid)) { w.Write((byte)16); w.Write((v is Guid g ? g : v is byte[] b ? new Guid(b) : Guid.Parse(v.ToString())).ToByteArray()); }
            else if (t == typeof(int)) { w.Write((byte)4); w.Write(Convert.ToInt32(v)); }
            else if (t == typeof(long)) { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
            else if (t == typeof(short)) { w.Write((byte)2); w.Write(Convert.ToInt16(v)); }
            else if (t == typeof(bool)) { w.Write((byte)1); w.Write(Convert.ToBoolean(v)); }
            else if (t == typeof(double)) { w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
            else if (t == typeof(DateTime))
            {
                var d = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((d.Date - Epoch).Days);
                w.Write((uint)Math.Min(Math.Round(d.TimeOfDay.Ticks / SqlTick), 300 * 86400 - 1));
            }
            else
            {
                var bytes = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write((uint)bytes.Length); w.Write(bytes); }
                w.Write(0u);
            }
        }

        /// <summary>A parameter value of an RPC call: TYPE_INFO, then the value; a table-valued one as its rows.</summary>
        internal static object ReadValue(BinaryReader r)
        {
            var info = ReadTypeInfo(r);
            return info[0] == 0xF3 ? ReadTable(r) : ReadData(r, info);
        }

        /// <summary>TYPE_INFO: the type, its maximum length and scale.</summary>
        internal static int[] ReadTypeInfo(BinaryReader r)
        {
            int type = r.ReadByte();
            switch (type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                    return new[] { type, r.ReadByte(), 0 };
                case 0x6A: case 0x6C:
                {
                    int max = r.ReadByte();
                    r.ReadByte();
                    return new[] { type, max, r.ReadByte() };
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = r.ReadUInt16();
                    if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF) r.ReadBytes(5);
                    return new[] { type, max, 0 };
                }
                case 0xF3:
                    return new[] { type, 0, 0 };
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        /// <summary>A table-valued parameter after its type: TVP_TYPENAME, the columns' metadata, the optional order tokens, then the rows.</summary>
        private static List<object[]> ReadTable(BinaryReader r)
        {
            for (int i = 0; i < 3; i++) r.ReadBytes(r.ReadByte() * 2);
            var columns = new List<int[]>();
            var count = r.ReadUInt16();
            for (int i = 0; count != 0xFFFF && i < count; i++)
            {
                r.ReadBytes(6);
                columns.Add(ReadTypeInfo(r));
                r.ReadBytes(r.ReadByte() * 2);
            }
            for (byte token; (token = r.ReadByte()) != 0;) r.ReadBytes(r.ReadUInt16() * (token == 0x10 ? 3 : 2));
            var rows = new List<object[]>();
            while (r.ReadByte() == 0x01) rows.Add(columns.Select(c => ReadData(r, c)).ToArray());
            return rows;
        }

        internal static object ReadData(BinaryReader r, int[] info)
        {
            var type = info[0];
            switch (type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                {
                    var b = r.ReadBytes(r.ReadByte());
                    if (b.Length == 0) return DBNull.Value;
                    switch (type)
                    {
                        case 0x24: return new Guid(b);
                        case 0x68: return b[0] != 0;
                        case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                        case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        case 0x6E: return (b.Length == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                        default: return b.Length == 4 ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                            : Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * SqlTick));
                    }
                }
                case 0x6A: case 0x6C:
                {
                    var scale = (byte)info[2];
                    var b = r.ReadBytes(r.ReadByte());
                    if (b.Length == 0) return DBNull.Value;
                    var m = new byte[17];
                    Array.Copy(b, 1, m, 0, b.Length - 1);
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, scale);
                }
                default:
                {
                    var max = info[1];
                    bool unicode = type == 0xE7 || type == 0xEF, text = unicode || type == 0xA7 || type == 0xAF;
                    byte[] b;
                    if (max == 0xFFFF)
                    {
                        if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                        var all = new MemoryStream();
                        for (uint n; (n = r.ReadUInt32()) != 0;) all.Write(r.ReadBytes((int)n), 0, (int)n);
                        b = all.ToArray();
                    }
                    else
                    {
                        var n = r.ReadUInt16();
                        if (n == 0xFFFF) return DBNull.Value;
                        b = r.ReadBytes(n);
                    }
                    return unicode ? Encoding.Unicode.GetString(b) : text ? (object)Encoding.GetEncoding(28591).GetString(b) : b;
                }
            }
        }
    }

    /// <summary>One client connection: PRELOGIN, LOGIN7, then SQL batches, RPC calls and transaction requests, each answered in one message.</summary>
    internal class Session
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly SqliteConnection _db;
        private int _packetSize = 4096;
        private bool _transaction;
        private string _bulkTable;

        public Session(TcpClient client, SqliteConnection db)
        {
            _client = client;
            _stream = client.GetStream();
            _db = db;
        }

        public void Run()
        {
            using (_client)
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        var body = ReadMessage(out type);
                        var w = new BinaryWriter(new MemoryStream());
                        switch (type)
                        {
                            case 0x12: PreLogin(w); break;
                            case 0x10: Login(w, body); break;
                            case 0x01:
                                var start = BitConverter.ToInt32(body, 0);
                                var batch = Encoding.Unicode.GetString(body, start, body.Length - start);
                                if (!BulkBatch(w, batch)) Execute(w, batch, new Dictionary<string, object>(), false);
                                break;
                            case 0x07: BulkLoad(w, body); break;
                            case 0x03: Rpc(w, body); break;
                            case 0x0E: Transaction(w, body); break;
                            case 0x06: Done(w, 0xFD, 0x20, 0); break;
                            default:
                                Error(w, "Request type " + type + " is not supported.");
                                Done(w, 0xFD, 2, 0);
                                break;
                        }
                        Send(((MemoryStream)w.BaseStream).ToArray());
                        if (type == 0x10) _packetSize = Math.Max(512, BitConverter.ToInt32(body, 8));
                    }
                }
                catch (Exception e) when (e is IOException || e is EndOfStreamException || e is SocketException || e is ObjectDisposedException)
                {
                }
                finally
                {
                    if (_transaction) Sql.Execute(_db, "ROLLBACK", new Dictionary<string, object>());
                    if (_transaction) Monitor.Exit(_db);
                }
            }
        }

        /// <summary>SqlBulkCopy's batches: its first query (@@trancount, the destination's columns under FMTONLY, their collations: none),
        /// then INSERT BULK, which names the table the next bulk load message goes to.</summary>
        private bool BulkBatch(BinaryWriter w, string sql)
        {
            var m = Regex.Match(sql, @"^\s*select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                Execute(w, () =>
                {
                    var columns = Sql.Execute(_db, "SELECT name, type FROM pragma_table_info(@table)", new Dictionary<string, object> { ["@table"] = Regex.Replace(m.Groups[1].Value, @"^.*\.|[\[\]]", "") })[0].Rows;
                    return new List<Result>
                    {
                        new Result { Names = new[] { "" }, Types = new[] { typeof(int) }, Rows = new List<object[]> { new object[] { _transaction ? 1 : 0 } }, Count = 1, HasCount = true },
                        new Result { Names = columns.Select(c => (string)c[0]).ToArray(), Types = columns.Select(c => Declared((string)c[1])).ToArray(), Rows = new List<object[]>(), HasCount = true },
                        new Result { Names = new[] { "colid", "name", "tds_collation", "collation_name" }, Types = new[] { typeof(int), typeof(string), typeof(byte[]), typeof(string) },
                            Rows = columns.Select((c, i) => new object[] { i + 1, c[0], null, null }).ToList(), Count = columns.Count, HasCount = true }
                    };
                }, false);
                return true;
            }
            m = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            _bulkTable = m.Groups[1].Value;
            Done(w, 0xFD, 0, 0);
            return true;
        }

        private static Type Declared(string type)
        {
            type = type.ToLowerInvariant();
            return Tds.Kind(type.StartsWith("uniqueidentifier") ? typeof(Guid) : type.StartsWith("bigint") ? typeof(long) : type.StartsWith("smallint") || type.StartsWith("tinyint") ? typeof(short)
                : type.StartsWith("int") ? typeof(int) : type.StartsWith("bit") ? typeof(bool) : type.StartsWith("date") ? typeof(DateTime)
                : type.StartsWith("float") || type.StartsWith("real") || type.StartsWith("decimal") || type.StartsWith("numeric") ? typeof(double) : type.Contains("binary") ? typeof(byte[]) : typeof(string));
        }

        /// <summary>A bulk load message (after INSERT BULK): COLMETADATA, then ROW tokens up to DONE; the rows go into the table.</summary>
        private void BulkLoad(BinaryWriter w, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            r.ReadByte();
            var columns = new List<KeyValuePair<string, int[]>>();
            for (int i = r.ReadUInt16(); i > 0; i--)
            {
                r.ReadBytes(6);
                var info = Tds.ReadTypeInfo(r);
                columns.Add(new KeyValuePair<string, int[]>(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), info));
            }
            var rows = new List<object[]>();
            while (r.ReadByte() == 0xD1) rows.Add(columns.Select(c => Tds.ReadData(r, c.Value)).ToArray());
            var insert = "INSERT INTO " + _bulkTable + " (" + string.Join(", ", columns.Select(c => "[" + c.Key + "]")) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@c" + i)) + ")";
            Execute(w, () =>
            {
                Sql.InsertRows(_db, insert, rows);
                return new List<Result> { new Result { Count = rows.Count, HasCount = true } };
            }, false);
        }

        /// <summary>Transaction manager requests: BEGIN holds the database for this session (the others wait) until COMMIT or
        /// ROLLBACK, or until the session ends, which rolls back.</summary>
        private void Transaction(BinaryWriter w, byte[] body)
        {
            var request = BitConverter.ToUInt16(body, BitConverter.ToInt32(body, 0));
            var descriptor = new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            if (request == 5 && !_transaction)
            {
                if (!Monitor.TryEnter(_db, TimeSpan.FromSeconds(30)))
                {
                    Error(w, "Lock request time out period exceeded.");
                    Done(w, 0xFD, 2, 0);
                    return;
                }
                _transaction = true;
                Sql.Execute(_db, "BEGIN", new Dictionary<string, object>());
                EnvChange(w, 8, descriptor, new byte[] { 0 });
            }
            else if ((request == 7 || request == 8) && _transaction)
            {
                Sql.Execute(_db, request == 7 ? "COMMIT" : "ROLLBACK", new Dictionary<string, object>());
                _transaction = false;
                Monitor.Exit(_db);
                EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0 }, descriptor);
            }
            Done(w, 0xFD, 0, 0);
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int n = 0; n < count;)
            {
                int read = _stream.Read(buffer, n, count - n);
                if (read <= 0) throw new EndOfStreamException();
                n += read;
            }
            return buffer;
        }

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            byte status;
            do
            {
                var header = ReadExactly(8);
                type = header[0];
                status = header[1];
                var body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                message.Write(body, 0, body.Length);
            }
            while ((status & 1) == 0);
            return message.ToArray();
        }

        private void Send(byte[] data)
        {
            byte packet = 1;
            int chunk = _packetSize - 8, offset = 0;
            do
            {
                int n = Math.Min(chunk, data.Length - offset);
                bool last = offset + n >= data.Length;
                var header = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packet++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(data, offset, n);
                offset += n;
            }
            while (offset < data.Length);
            _stream.Flush();
        }

        private static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
            var options = new[] { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            var ids = new byte[] { 0, 1, 2, 4 };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new[] { ids[i], (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o);
        }

        private static void Login(BinaryWriter w, byte[] body)
        {
            var database = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70) * 2);
            EnvChange(w, 1, B(database.Length > 0 ? database : "master"), B("master"));
            EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            EnvChange(w, 4, B(Math.Max(512, BitConverter.ToInt32(body, 8)).ToString()), B("4096"));
            var ack = new MemoryStream();
            ack.Write(new byte[] { 1, 0x74, 0, 0, 4 }, 0, 5);
            var name = B("SQL Server stand-in");
            ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 13, 0, 0, 0 }, 0, 4);
            w.Write((byte)0xAD);
            w.Write((ushort)ack.Length);
            w.Write(ack.ToArray());
            Done(w, 0xFD, 0, 0);
        }

        private void Rpc(BinaryWriter w, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            r.BaseStream.Position = BitConverter.ToInt32(body, 0);
            var nameLength = r.ReadUInt16();
            var proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < body.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, Tds.ReadValue(r)));
            }
            proc = Regex.Match(proc, @"\[?(\w+)\]?$").Groups[1].Value;
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && values.Count > 0)
                Execute(w, () => Sql.Execute(_db, values[0].Value as string, values.Skip(2).ToDictionary(v => v.Key, v => v.Value)), true);
            else if (proc.Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
                // read on a connection of its own, without waiting: a session holding a transaction asks it through another
                Execute(w, () => { using (var meta = new SqliteConnection(_db.ConnectionString)) { meta.Open(); return new List<Result> { Sql.DeriveParameters(meta, values.First(v => v.Key == "@procedure_name").Value as string) }; } }, true, false);
            else
                Execute(w, () => Sql.Call(_db, proc, values), true);
        }

        private void Execute(BinaryWriter w, string sql, Dictionary<string, object> parameters, bool rpc)
        {
            Execute(w, () => Sql.Execute(_db, sql, parameters), rpc);
        }

        private void Execute(BinaryWriter w, Func<List<Result>> run, bool rpc, bool locked = true)
        {
            List<Result> results;
            try
            {
                if (!locked) results = run();
                else if (!Monitor.TryEnter(_db, TimeSpan.FromSeconds(30))) throw new TimeoutException("Lock request time out period exceeded.");
                else try { results = run(); } finally { Monitor.Exit(_db); }
            }
            catch (Exception e)
            {
                Error(w, e.Message);
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
                return;
            }
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                if (result.Rows != null)
                {
                    w.Write((byte)0x81);
                    w.Write((ushort)result.Names.Length);
                    for (int c = 0; c < result.Names.Length; c++)
                    {
                        w.Write(0u);
                        w.Write((ushort)1);
                        Tds.WriteTypeInfo(w, result.Types[c]);
                        w.Write(B(result.Names[c]));
                    }
                    foreach (var row in result.Rows)
                    {
                        w.Write((byte)0xD1);
                        for (int c = 0; c < row.Length; c++) Tds.WriteValue(w, result.Types[c], row[c]);
                    }
                }
                Done(w, rpc ? (byte)0xFF : (byte)0xFD, (ushort)((result.HasCount ? 0x10 : 0) | (rpc || i < results.Count - 1 ? 1 : 0)), result.Count);
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
            else if (results.Count == 0)
            {
                Done(w, 0xFD, 0, 0);
            }
        }

        private static byte[] B(string s)
        {
            var text = Encoding.Unicode.GetBytes(s);
            var b = new byte[text.Length + 1];
            b[0] = (byte)s.Length;
            text.CopyTo(b, 1);
            return b;
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Error(BinaryWriter w, string message)
        {
            var text = Encoding.Unicode.GetBytes(message.Length > 4000 ? message.Substring(0, 4000) : message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }
    }
}
