// Plain stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller (the install package's database, not served):
// tables held in memory; a view runs an INSERT query (the form TableInfo.SqlInsertString gives).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Database
    {
        public Database(params TableInfo[] tables) { Tables = new TableCollection(tables); }

        public TableCollection Tables { get; private set; }

        public View OpenView(string sql) { return new View(this, sql); }
    }

    public class TableCollection : List<TableInfo>
    {
        internal TableCollection(IEnumerable<TableInfo> tables) : base(tables) { }

        /// <summary>The table with this name, or null.</summary>
        public TableInfo this[string table] { get { return Find(t => t.Name == table); } }
    }

    /// <summary>A table: its column names and its rows.</summary>
    public class TableInfo
    {
        public TableInfo(string name, params string[] columns)
        {
            Name = name;
            Columns = columns;
        }

        public string Name { get; private set; }
        public string[] Columns { get; private set; }
        public List<object[]> Rows { get; } = new List<object[]>();

        public string SqlInsertString
        {
            get
            {
                return "INSERT INTO `" + Name + "` (" + string.Join(", ", Columns.Select(c => "`" + c + "`")) + ") VALUES ("
                    + string.Join(", ", Columns.Select(c => "?")) + ")";
            }
        }
    }

    /// <summary>A query on the database; Execute runs it with the record's fields for its ? markers.</summary>
    public class View : IDisposable
    {
        private static readonly Regex Insert = new Regex(@"^INSERT INTO `(?<table>[^`]+)` \((?<columns>[^)]*)\) VALUES \([?, ]*\)( TEMPORARY)?$");
        private readonly Database m_database;
        private readonly string m_sql;

        internal View(Database database, string sql)
        {
            m_database = database;
            m_sql = sql;
        }

        /// <exception cref="InvalidOperationException">Not an INSERT into a table of the database.</exception>
        public void Execute(Record executeParams)
        {
            Match insert = Insert.Match(m_sql);
            TableInfo table = insert.Success ? m_database.Tables[insert.Groups["table"].Value] : null;
            if (table == null) throw new InvalidOperationException("Unsupported query: " + m_sql);
            string[] columns = insert.Groups["columns"].Value.Split(',').Select(c => c.Trim(' ', '`')).ToArray();
            table.Rows.Add(table.Columns.Select(c => executeParams[Array.IndexOf(columns, c) + 1]).ToArray());
        }

        public void Dispose() { }
    }
}
