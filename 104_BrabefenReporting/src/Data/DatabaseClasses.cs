/*
 * Maps a small reporting store onto a SQL Server Compact file, with a database holding tables and
 * tables holding rows and properties, each backed by one SQL table keyed by id. Every object
 * remembers a pending action (insert, update or delete) and registers itself in its parent's
 * pending lists. Commit then writes the object first and walks those lists, so one Commit on the
 * root writes the whole tree. The root is created by opening a connection, and its first Commit
 * creates the four SQL tables and their indexes. Reads load child arrays lazily and cache them
 * until a Refresh drops the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlServerCe;
using System.Reflection;

namespace Brabefen.Reporting.Data
{
    #region Base Database Class

    /// <summary>
    /// Base of the object tree: holds the shared connection, the parent link, the three pending
    /// child lists and this object's own pending action. Subclasses supply the SQL through the four
    /// abstract hooks, and Commit decides when each hook runs.
    /// </summary>
    public abstract class DatabaseCeObject
    {
        #region Private Members

        protected SqlCeConnection _connection;
        protected DatabaseCeObject _parent;

        /// <summary>
        /// Children queued for writing under this object; Commit takes them in the order inserts,
        /// updates, deletes and empties these lists as it goes.
        /// </summary>
        protected List<DatabaseCeObject> _inserts;
        protected List<DatabaseCeObject> _updates;
        protected List<DatabaseCeObject> _deletes;

        /// <summary>
        /// This object's own pending action; Refresh resets it to None after every Commit.
        /// </summary>
        private ObjectState _state;

        #endregion

        #region Public Members

        #region Constructors

        internal DatabaseCeObject(SqlCeConnection connection, DatabaseCeObject parent)
        {
            this._connection = connection;
            this._parent = parent;

            this._inserts = new List<DatabaseCeObject>();
            this._updates = new List<DatabaseCeObject>();
            this._deletes = new List<DatabaseCeObject>();
        }

        /// <summary>
        /// Builds an object from a query result row. The id comes from the first primary key column
        /// whose value parses as an int; if none parses, it comes from an "id" column. A missing,
        /// DBNull or unparsable id leaves it at -1, and any exception is swallowed.
        /// </summary>
        internal DatabaseCeObject(SqlCeConnection connection, DatabaseCeObject parent, DataRow row)
        {
            this._connection = connection;
            this._parent = parent;

            this._inserts = new List<DatabaseCeObject>();
            this._updates = new List<DatabaseCeObject>();
            this._deletes = new List<DatabaseCeObject>();

            try
            {
                if (row != null)
                {
                    if (row.Table.PrimaryKey != null)
                    {
                        foreach (DataColumn primaryKey in row.Table.PrimaryKey)
                        {
                            try
                            {
                                _internalId = int.Parse(row[primaryKey].ToString());
                                // Stops at the first key column that parses, so the "id" fallback
                                // is only tried when no key column yields an int.
                                return;
                            }
                            catch { };
                        }
                    }

                    if (row["id"] != System.DBNull.Value)
                    {
                        _internalId = int.Parse(row["id"].ToString());
                    }                    
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        #endregion

        /// <summary>
        /// The database identity; -1 means the object has no stored row yet, and Commit and the
        /// Fetch methods test for that value.
        /// </summary>
        public int InternalID
        {
            get
            {
                return this._internalId;
            }
            internal set
            {
                this._internalId = value;
            }
        }

        internal ObjectState State
        {
            get
            {
                return this._state;
            }
        }

        /// <summary>
        /// Starts at -1 so a newly constructed object reads as not yet stored.
        /// </summary>
        protected internal int _internalId = -1;

        internal enum ObjectState
        {
            None,
            Insert,
            Update,
            Delete
        }
        
        #endregion

        /// <summary>
        /// Walks Parent links up to the root and returns it as a DatabaseCe, or null when the root
        /// is some other type.
        /// </summary>
        public DatabaseCe Database
        {
            get
            {
                DatabaseCeObject d = this;
                while ((d.Parent != null)) d = d.Parent;
                
                if (d != null)
                    return d as DatabaseCe;                
                
                return null;
            }
        }

        public DatabaseCeObject Parent
        {
            get
            {
                return this._parent;
            }
        }

        /// <summary>
        /// Marks this object for insertion and queues it in the parent's insert list. The state is
        /// set in the finally block, so it changes even if queuing in the parent throws; an object
        /// without a parent only changes state.
        /// </summary>
        public void Insert()
        {
            try
            {
                if (this._parent != null)
                {
                    this._parent.Insert(this);
                }
            }
            finally
            {
                this._state = ObjectState.Insert;
            }
        }

        /// <summary>
        /// Merges an insert request with what is already pending for this child. A pending update
        /// is dropped because the insert writes the current values. A pending delete is cancelled
        /// and the child is not queued at all, so Delete followed by Insert leaves the child in
        /// neither list. Otherwise the child is added once.
        /// </summary>
        protected void Insert(DatabaseCeObject child)
        {
            if (this._updates.Contains(child))
            {
                this._updates.Remove(child);
            }

            if (this._deletes.Contains(child))
            {
                this._deletes.Remove(child);
            }
            else
            {
                if(!this._inserts.Contains(child))
                    this._inserts.Add(child);
            }
        }

        public void Update()
        {
            try
            {
                if (this._parent != null)
                {
                    this._parent.Update(this);
                }
            }
            finally
            {
                this._state = ObjectState.Update;
            }
        }       

        /// <summary>
        /// An update is ignored while the child is already queued for delete or insert: the delete
        /// removes it anyway, and the insert writes its current values. Otherwise it is queued
        /// once.
        /// </summary>
        protected void Update(DatabaseCeObject child)
        {
            if (this._deletes.Contains(child))
            {
                return;
            }            

            if (this._inserts.Contains(child))
            {
                return;
            }            

            if (!this._updates.Contains(child))
            {
                this._updates.Add(child);
            }
        }

        public void Delete()
        {
            try
            {
                if (this._parent != null)
                {
                    this._parent.Delete(this);
                }
            }
            finally
            {
                this._state = ObjectState.Delete;
            }
        }

        /// <summary>
        /// Merges a delete request for this child. Any pending update is dropped. If the child was
        /// only queued for insertion, that insert is cancelled and nothing is queued, since no row
        /// exists to delete. Otherwise a delete is queued once.
        /// </summary>
        protected void Delete(DatabaseCeObject child)
        {
            if (this._updates.Contains(child))
            {
                this._updates.Remove(child);
            }
            
            if (this._inserts.Contains(child))
            {
                this._inserts.Remove(child);
            }
            else
            {
                if (!this._deletes.Contains(child))
                    this._deletes.Add(child);
            }
        }

        /// <summary>
        /// Drops cached data after a write. For an insert or delete, the parent's cached child
        /// arrays are stale too, so they are cleared first. Errors are swallowed, and the state
        /// always returns to None.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (this._state == ObjectState.Insert || this._state == ObjectState.Delete)
                {
                    if (this.Parent != null)
                    {
                        this.Parent.RefreshObject();
                    }
                }
                this.RefreshObject();
            }
            catch (Exception)
            {
                // ignore
            }
            finally
            {
                this._state = ObjectState.None;
            }
        }

        protected abstract int InsertObject();
        protected abstract int UpdateObject();
        protected abstract int DeleteObject();
        protected abstract void RefreshObject();

        /// <summary>
        /// Writes this object, then its queued children, then refreshes. Without a connection
        /// nothing is written, but Refresh still runs and resets the state. With state None, only
        /// the children are committed.
        /// </summary>
        public void Commit()
        {
            try
            {
                if (this._connection != null)
                {
                    switch (this._state)
                    {
                        case ObjectState.Insert:
                            // An object cannot be stored before its parent has an id, so an
                            // unsaved parent that is not being deleted is inserted and committed
                            // first. For example, a new table under an empty database first
                            // creates the schema through the database's insert.
                            if (this._parent != null && this._parent.InternalID == -1 && this._parent.State != ObjectState.Delete)
                            {
                                this._parent.Insert();                                
                                this._parent.Commit();
                            }
                            if (this._internalId == -1)
                            {
                                // Only when InsertObject reports more than zero is the new
                                // identity read back with SELECT @@IDENTITY on the same connection
                                // and kept as the id.
                                if (InsertObject() > 0)
                                {
                                    string selectCommandText = @"SELECT @@IDENTITY";

                                    DataTable resultData = DatabaseGateway.Query(_connection, selectCommandText, null);
                                    if (resultData.Rows.Count > 0)
                                    {
                                        this._internalId = int.Parse(resultData.Rows[0].ItemArray[0].ToString());
                                    }
                                }
                            }
                            break;
                        case ObjectState.Update:
                            // Objects never stored have no row to update or delete, so both cases
                            // are skipped while the id is -1.
                            if (this._internalId != -1)
                            {
                                UpdateObject();
                            }
                            break;
                        case ObjectState.Delete:
                            if (this._internalId != -1)
                            {
                                DeleteObject();
                                // After a delete the id goes back to -1, so the object reads as
                                // unsaved again.
                                this._internalId = -1;
                            }
                            // A deleted object returns before its children are committed; the
                            // finally block still refreshes it.
                            return;
                    }

                    // Children are copied into a snapshot because the finally block below removes
                    // each one from the live lists while the loop runs.
                    List<DatabaseCeObject> children = new List<DatabaseCeObject>();
                    children.AddRange(this._inserts);
                    children.AddRange(this._updates);
                    children.AddRange(this._deletes);

                    foreach (DatabaseCeObject child in children)
                    {
                        try
                        {
                            child.Commit();
                        }
                        finally
                        {
                            // Each child leaves the pending lists even when its Commit throws, so
                            // a failing child is not retried by the next Commit.
                            if (this._inserts.Contains(child))
                            {
                                this._inserts.Remove(child);
                            }
                            if (this._deletes.Contains(child))
                            {
                                this._deletes.Remove(child);
                            }
                            if (this._updates.Contains(child))
                            {
                                this._updates.Remove(child);
                            }
                        }
                    }                    
                }
            }
            finally
            {
                this.Refresh();
            }
        }

        /// <summary>
        /// Convenience form that passes -1 for both the start record and the maximum record count
        /// and discards the more-records flag.
        /// </summary>
        public DataTable PassthroughQuery(string commandText, Dictionary<string, object> parameters)
        {
            bool hasMoreRecords = false;
            return PassthroughQuery(commandText, parameters, -1, -1, out hasMoreRecords);
        }

        /// <summary>
        /// Runs a query on this object's connection through DatabaseGateway; virtual so a subclass
        /// can route queries differently.
        /// </summary>
        public virtual DataTable PassthroughQuery(string commandText, Dictionary<string, object> parameters, int startRecord, int maxRecords, out bool hasMoreRecords)
        {
            return DatabaseGateway.Query(this._connection, commandText, parameters, startRecord, maxRecords, out hasMoreRecords);
        }

        internal void PassthroughExecute(string commandText, Dictionary<string, object> parameters)
        {
            DatabaseGateway.Execute(this._connection, commandText, parameters);
        }        
    }

    /// <summary>
    /// Root of the tree: it owns the connection, and its insert and delete create and drop the
    /// whole schema. Dispose commits anything still pending and then closes the file.
    /// </summary>
    public sealed class DatabaseCe : DatabaseCeObject, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Lazily loaded table list; RefreshObject sets it back to null.
        /// </summary>
        DatabaseCeTable[] _tables;

        #endregion

        #region Public Members

        #region Constructors

        /// <summary>
        /// The base fields start out null, and the connection comes from
        /// DatabaseGateway.CreateDatabase. It is opened at once and stays open until Dispose.
        /// </summary>
        public DatabaseCe(string databaseFile) :
            base(null, null)
        {
            this._connection = DatabaseGateway.CreateDatabase(databaseFile);
            this._connection.Open();
        }

        public DatabaseCe(string databaseFile, string password) :
            base(null, null)
        {
            this._connection = DatabaseGateway.CreateDatabase(databaseFile, password);
            this._connection.Open();
        }

        public DatabaseCe(string databaseFile, string password, bool overwrite) :
            base(null, null)
        {
            this._connection = DatabaseGateway.CreateDatabase(databaseFile, password, overwrite);
            this._connection.Open();
        }

        #endregion

        public string DataSource
        {
            get
            {
                return this._connection.DataSource;
            }
        }
        
        /// <summary>
        /// New tables share the root's connection and have the root as parent; they are not stored
        /// until Insert and Commit are called.
        /// </summary>
        public DatabaseCeTable NewTable()
        {
            DatabaseCeTable table = new DatabaseCeTable(this._connection, this);
            return table;
        }

        public DatabaseCeTable NewTable(DataRow dataRow)
        {
            DatabaseCeTable table = new DatabaseCeTable(this._connection, this, dataRow);
            return table;
        }

        /// <summary>
        /// Runs the query on first access only; later reads return the same array until a Refresh
        /// or Commit clears it.
        /// </summary>
        public DatabaseCeTable[] Tables
        {
            get
            {
                if (_tables == null)
                {
                    _tables = FetchTables();
                }
                return _tables;
            }
        }

        public DatabaseCeTable[] FetchTables()
        {
            bool hasMoreRecords = false;
            return FetchTables(-1, -1, out hasMoreRecords);
        }

        /// <summary>
        /// A root with id -1 has not run its schema setup, so Insert and Commit run it before
        /// [Tables] is queried. Every row found becomes a new DatabaseCeTable that takes its id and
        /// tableName from that row.
        /// </summary>
        public DatabaseCeTable[] FetchTables(int startRecords, int maxRecords, out bool hasMoreRecords)
        {
            if (this.InternalID == -1)
            {
                this.Insert();
                this.Commit();
            }

            string commandText = @"SELECT * FROM [Tables] t";

            DataTable resultData = this.PassthroughQuery(commandText, null, startRecords, maxRecords, out hasMoreRecords);

            DatabaseCeTable[] tables = new DatabaseCeTable[resultData.Rows.Count];
            for (int i = 0; i < resultData.Rows.Count; i++)
            {
                tables[i] = NewTable(resultData.Rows[i]);
            }

            return tables;
        }

        /// <summary>
        /// Uses the cached array when it is loaded and counts in SQL otherwise. Any exception,
        /// including one from parsing the result, gives -1 instead of a count.
        /// </summary>
        public int TablesCount
        {
            get
            {
                try
                {
                    if (_tables != null)
                    {
                        return _tables.Length;
                    }

                    string countCommandText = @"SELECT COUNT(*) FROM [Tables] t";
                    DataTable resultCount = this.PassthroughQuery(countCommandText, null);

                    return int.Parse(resultCount.Rows[0].ItemArray[0].ToString());
                }
                catch
                {
                    return -1;
                }
            }
        }        

        #endregion

        #region Protected Members

        /// <summary>
        /// Creates the schema: [Properties] and [Rows] point to [Tables] through tableId, and
        /// [Cells] points to [Rows] through rowId, each foreign column indexed. An "already exists"
        /// error is swallowed so an existing file can be reopened; any other error is thrown again.
        /// </summary>
        protected override int InsertObject()
        {
            try
            {
                string commandText = @"CREATE TABLE [Tables](id int PRIMARY KEY IDENTITY, tableName nvarchar(500))";
                DatabaseGateway.Execute(this._connection, commandText, null);

                string indexCommandText = @"";

                commandText = @"CREATE TABLE [Properties](id int PRIMARY KEY IDENTITY, propertyName nvarchar(500), propertyType nvarchar(500), propertyValue nvarchar(4000), tableId int)";
                DatabaseGateway.Execute(this._connection, commandText, null);

                indexCommandText = @"CREATE INDEX Properties_tableId ON [Properties](tableId)";
                DatabaseGateway.Execute(this._connection, indexCommandText, null);

                commandText = @"CREATE TABLE [Rows](id int PRIMARY KEY IDENTITY, rowName nvarchar(500), tableId int)";
                DatabaseGateway.Execute(this._connection, commandText, null);

                indexCommandText = @"CREATE INDEX Rows_tableId ON [Rows](tableId)";
                DatabaseGateway.Execute(this._connection, indexCommandText, null);

                commandText = @"CREATE TABLE [Cells](id int PRIMARY KEY IDENTITY, cellName nvarchar(500), cellValue nvarchar(4000), cellType nvarchar(500), rowId int)";
                DatabaseGateway.Execute(this._connection, commandText, null);

                indexCommandText = @"CREATE INDEX Cells_rowId ON [Cells](rowId)";
                // Returns what the gateway reports for the last index creation; Commit reads the
                // identity only when that value is above zero.
                return DatabaseGateway.Execute(this._connection, indexCommandText, null);
            }
            catch (Exception ex)
            {
                if (ex.Message.IndexOf("already exists", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    // ignore
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // Runs in every outcome, so after this call the root never reads as unsaved (-1),
                // and later Fetch calls do not try to create the schema again.
                this._internalId = 0;                
            }
            return -1;
        }

        protected override int UpdateObject()
        {
            return 0;
        }

        /// <summary>
        /// Drops the three indexes before the tables, and drops [Cells] and [Rows] before
        /// [Properties] and [Tables].
        /// </summary>
        protected override int DeleteObject()
        {
            string commandText = @"DROP INDEX [Cells].Cells_rowId";
            DatabaseGateway.Execute(this._connection, commandText, null);

            commandText = @"DROP INDEX [Rows].Rows_tableId";
            DatabaseGateway.Execute(this._connection, commandText, null);

            commandText = @"DROP INDEX [Properties].Properties_tableId";
            DatabaseGateway.Execute(this._connection, commandText, null);

            commandText = @"DROP TABLE [Cells]";
            DatabaseGateway.Execute(this._connection, commandText, null);

            commandText = @"DROP TABLE [Rows]";
            DatabaseGateway.Execute(this._connection, commandText, null);

            commandText = @"DROP TABLE [Properties]";
            DatabaseGateway.Execute(this._connection, commandText, null);

            commandText = @"DROP TABLE [Tables]";
            DatabaseGateway.Execute(this._connection, commandText, null);
            
            return 0;
        }

        protected override void RefreshObject()
        {
            this._tables = null;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Commits pending work first. The connection is closed and disposed even if that commit
        /// throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Commit();
            }
            finally
            {
                this._connection.Close();
                this._connection.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// Linear, case-sensitive search by name over Tables, which loads the list if needed.
        /// Returns the first match or null.
        /// </summary>
        public DatabaseCeTable this[string tableName]
        {
            get
            {
                foreach (DatabaseCeTable table in this.Tables)
                {
                    if (table.TableName.Equals(tableName))
                    {
                        return table;
                    }
                }
                return null;
            }
        }
    }

    /// <summary>
    /// One logical table: a row in [Tables] whose id is used as tableId by its rows and properties.
    /// </summary>
    public sealed class DatabaseCeTable : DatabaseCeObject
    {
        #region Private Members

        private string _tableName;

        DatabaseCeRow[] _rows;
        DatabaseCeProperty[] _properties;
        #endregion

        #region Public Members

        #region Constructors

        internal DatabaseCeTable(SqlCeConnection connection, DatabaseCe database) :
            base(connection, database)
        {           
        }

        /// <summary>
        /// Reads the name from the "tableName" column when present. A missing column or DBNull
        /// leaves the name null.
        /// </summary>
        internal DatabaseCeTable(SqlCeConnection connection, DatabaseCe database, DataRow row) :
            base(connection, database, row)
        {
            if (row != null)
            {
                try
                {
                    if (row["tableName"] != System.DBNull.Value)
                    {
                        this._tableName = row["tableName"].ToString();
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }

        #endregion

        #region Object Properties

        public string TableName
        {
            get
            {
                return this._tableName;
            }
            set
            {
                this._tableName = value;
            }
        }

        #endregion

        public DatabaseCeRow NewRow()
        {
            DatabaseCeRow row = new DatabaseCeRow(this._connection, this);
            return row;
        }

        public DatabaseCeRow NewRow(DataRow dataRow)
        {
            DatabaseCeRow row = new DatabaseCeRow(this._connection, this, dataRow);
            return row;
        }

        /// <summary>
        /// Builds an unsaved row with one cell for each readable public property whose value is
        /// non-null and IConvertible. For example, a property Count holding 5 gives CellName
        /// "Count", CellType the assembly-qualified name of System.Int32 and CellValue "5". Each
        /// cell is marked with Insert; the returned row itself is not marked.
        /// </summary>
        public DatabaseCeRow NewRowWithProperties(object source)
        {
            DatabaseCeRow row = NewRow();

            if (source == null)
            {
                return row;
            }

            PropertyInfo[] properties = source.GetType().GetProperties();

            if (properties == null)
            {
                return row;
            }

            foreach (PropertyInfo property in properties)
            {
                if (property != null && property.CanRead)
                {
                    object val = property.GetValue(source, null);

                    if (val != null && val is IConvertible)
                    {
                        DatabaseCeCell cell = row.NewCell();
                        cell.CellName = property.Name;
                        cell.CellType = val.GetType().AssemblyQualifiedName;
                        cell.CellValue = (val as IConvertible).ToString();
                        cell.Insert();
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Same as NewRowWithProperties, but only properties carrying attribute T, inherited or
        /// direct, become cells.
        /// </summary>
        public DatabaseCeRow NewRowWithAttribute<T>(object source)
        {
            DatabaseCeRow row = NewRow();

            if (source == null)
            {
                return row;
            }

            PropertyInfo[] properties = source.GetType().GetProperties();

            if (properties == null)
            {
                return row;
            }

            foreach (PropertyInfo property in properties)
            {
                if (property.IsDefined(typeof(T), true) && property != null && property.CanRead)
                {
                    object val = property.GetValue(source, null);

                    if (val != null && val is IConvertible)
                    {
                        DatabaseCeCell cell = row.NewCell();
                        cell.CellName = property.Name;
                        cell.CellType = val.GetType().AssemblyQualifiedName;
                        cell.CellValue = (val as IConvertible).ToString();
                        cell.Insert();
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Same as NewRowWithProperties, but only properties whose declared type is T or a class
        /// derived from T become cells. The declared type is tested, not the runtime type of the
        /// value. For example, T = ValueType matches int and DateTime properties.
        /// </summary>
        public DatabaseCeRow NewRowWithType<T>(object source)
        {
            DatabaseCeRow row = NewRow();

            if (source == null)
            {
                return row;
            }

            PropertyInfo[] properties = source.GetType().GetProperties();

            if (properties == null)
            {
                return row;
            }

            foreach (PropertyInfo property in properties)
            {
                if (property.PropertyType.IsSubclassOf(typeof(T)) || property.PropertyType == typeof(T))
                {
                    if (property != null && property.CanRead)
                    {
                        object val = property.GetValue(source, null);

                        if (val != null && val is IConvertible)
                        {
                            DatabaseCeCell cell = row.NewCell();
                            cell.CellName = property.Name;
                            cell.CellType = val.GetType().AssemblyQualifiedName;
                            cell.CellValue = (val as IConvertible).ToString();
                            cell.Insert();
                        }
                    }
                }
            }

            return row;
        }        

        /// <summary>
        /// Cached the same way as Tables, and cleared by this table's RefreshObject.
        /// </summary>
        public DatabaseCeRow[] Rows
        {
            get
            {
                if (_rows == null)
                {
                    _rows = FetchRows();
                }
                return _rows;                
            }
        }

        public DatabaseCeRow[] FetchRows()
        {
            bool hasMoreRecords = false;
            return FetchRows(-1, -1, out hasMoreRecords);
        }

        /// <summary>
        /// An unsaved table is stored first so it has a real id to filter on; otherwise the query
        /// would match tableId -1. Each result row becomes a new DatabaseCeRow under this table.
        /// </summary>
        public DatabaseCeRow[] FetchRows(int startRecords, int maxRecords, out bool hasMoreRecords)
        {
            if (this.InternalID == -1)
            {
                this.Insert();
                this.Commit();
            }

            string commandText = @"SELECT * FROM [Rows] r WHERE r.tableId=@tableId";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@tableId", this.InternalID);

            DataTable resultData = this.PassthroughQuery(commandText, parameters, startRecords, maxRecords, out hasMoreRecords);

            DatabaseCeRow[] rows = new DatabaseCeRow[resultData.Rows.Count];
            for (int i = 0; i < resultData.Rows.Count; i++)
            {
                rows[i] = NewRow(resultData.Rows[i]);
            }

            return rows;
        }

        /// <summary>
        /// Cached length when loaded, otherwise a COUNT for this table's id; any exception gives
        /// -1.
        /// </summary>
        public int RowsCount
        {
            get
            {
                try
                {
                    if (_rows != null)
                    {
                        return _rows.Length;
                    }

                    string countCommandText = @"SELECT COUNT(*) FROM [Rows] r WHERE r.tableId=@tableId";
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("@tableId", this.InternalID);

                    DataTable resultCount = this.PassthroughQuery(countCommandText, parameters);

                    return int.Parse(resultCount.Rows[0].ItemArray[0].ToString());
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Linear, case-sensitive search by row name over Rows, which loads the rows if needed;
        /// returns the first match or null.
        /// </summary>
        public DatabaseCeRow this[string rowName]
        {
            get
            {
                foreach (DatabaseCeRow row in this.Rows)
                {
                    if (row.RowName.Equals(rowName))
                    {
                        return row;
                    }
                }
                return null;
            }
        }

        public DatabaseCeProperty NewProperty()
        {
            DatabaseCeProperty prop = new DatabaseCeProperty(this._connection, this);
            return prop;
        }

        public DatabaseCeProperty NewProperty(DataRow dataRow)
        {
            DatabaseCeProperty prop = new DatabaseCeProperty(this._connection, this, dataRow);
            return prop;
        }

        public DatabaseCeProperty[] Properties
        {
            get
            {
                if (_properties == null)
                {
                    _properties = FetchProperties();
                }
                return _properties;
            }
        }

        public DatabaseCeProperty[] FetchProperties()
        {
            bool hasMoreRecords = false;
            return FetchProperties(-1, -1, out hasMoreRecords);
        }

        /// <summary>
        /// Stores the table first when its id is -1, then loads only the properties whose tableId
        /// matches this table.
        /// </summary>
        public DatabaseCeProperty[] FetchProperties(int startRecords, int maxRecords, out bool hasMoreRecords)
        {
            if (this.InternalID == -1)
            {
                this.Insert();
                this.Commit();
            }

            string commandText = @"SELECT * FROM [Properties] p WHERE p.tableId = @tableId";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@tableId", this.InternalID);

            DataTable propData = this.PassthroughQuery(commandText, parameters, startRecords, maxRecords, out hasMoreRecords);

            DatabaseCeProperty[] properties = new DatabaseCeProperty[propData.Rows.Count];
            for (int i = 0; i < propData.Rows.Count; i++)
            {
                properties[i] = NewProperty(propData.Rows[i]);
            }

            return properties;
        }

        /// <summary>
        /// Cached length when loaded, otherwise a COUNT for this table's id; any exception gives
        /// -1.
        /// </summary>
        public int PropertiesCount
        {
            get
            {
                try
                {
                    if (_properties != null)
                    {
                        return _properties.Length;
                    }

                    string countCommandText = @"SELECT COUNT(*) FROM [Properties] r WHERE r.tableId=@tableId";
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("@tableId", this.InternalID);

                    DataTable resultCount = this.PassthroughQuery(countCommandText, parameters);

                    return int.Parse(resultCount.Rows[0].ItemArray[0].ToString());
                }
                catch
                {
                    return -1;
                }
            }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// A null or empty name is stored as an empty string. The new id is read back by Commit.
        /// </summary>
        protected override int InsertObject()
        {
            string commandText = @"INSERT INTO [Tables](tableName) VALUES (@tableName);";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@tableName", (string.IsNullOrEmpty(this._tableName) ? string.Empty : this._tableName));

            return DatabaseGateway.Execute(this._connection, commandText, parameters);
        }

        protected override int UpdateObject()
        {
            string commandText = @"UPDATE [Tables] SET tableName=@tableName WHERE id=@tableId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@tableId", this._internalId);
            parameters.Add("@tableName", (string.IsNullOrEmpty(this._tableName) ? string.Empty : this._tableName));

            return DatabaseGateway.Execute(this._connection, commandText, parameters);
        }

        /// <summary>
        /// Removes dependent data first: cells are found through the rows' subquery, so they must
        /// go before the rows, and properties follow. The same parameter dictionary serves all four
        /// statements.
        /// </summary>
        protected override int DeleteObject()
        {
            string commandText = @"DELETE FROM [Tables] WHERE id=@tableId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@tableId", this._internalId);

            DatabaseGateway.Execute(this._connection, @"DELETE FROM [Cells] WHERE rowId IN (SELECT r.id FROM [Rows] r WHERE r.tableId=@tableId);", parameters);
            DatabaseGateway.Execute(this._connection, @"DELETE FROM [Rows] WHERE tableId=@tableId;", parameters);
            DatabaseGateway.Execute(this._connection, @"DELETE FROM [Properties] WHERE tableId=@tableId;", parameters);

            return DatabaseGateway.Execute(this._connection, commandText, parameters);
        }

        /// <summary>
        /// Both cached child arrays are cleared, so the next access queries them again.
        /// </summary>
        protected override void RefreshObject()
        {
            this._rows = null;
            this._properties = null;
        }

        #endregion
    }
    #endregion
}
