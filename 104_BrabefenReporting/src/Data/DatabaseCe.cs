/*
 * Maps three SQL Server Compact tables, Properties, Rows and Cells, onto objects. Each object
 * loads its fields from a DataRow and writes itself back with parameterized INSERT, UPDATE and
 * DELETE statements through DatabaseGateway.Execute. A property or row hangs under a
 * DatabaseCeTable and a cell under a DatabaseCeRow, and every write takes its foreign key from
 * that parent's InternalID. A row loads its cells on demand with a query filtered by its own id,
 * and keeps them cached until RefreshObject clears the cache. DatabaseCeConverter gives each of
 * these objects a one-line text form when it is converted through TypeDescriptor.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Brabefen.Reporting.Data
{
    // --------------------------------
    // Element: Property

    public sealed class DatabaseCeProperty : DatabaseCeObject
    {
        /// <summary>
        /// Hold the column values as loaded. A field is null when its column was DBNull, could not
        /// be read, or was never set; on insert or update a null field is sent as an empty string.
        /// </summary>
        private string _propertyName;
        private string _propertyType;
        private string _propertyValue;


        /// <summary>
        /// Creates a property attached to the given table with all three fields null.
        /// </summary>
        internal DatabaseCeProperty(System.Data.SqlServerCe.SqlCeConnection connection, DatabaseCeTable table)
            : base(connection, table)
        {

        }

        internal DatabaseCeProperty(System.Data.SqlServerCe.SqlCeConnection connection, DatabaseCeTable table, DataRow row)
            : base(connection, table, row)
        {
            if (row != null)
            {
                // The catch swallows any exception from the column lookups, such as the
                // ArgumentException a DataRow throws for an absent column. Fields read before the
                // failure keep their values and the rest stay null.
                try
                {
                    // DBNull is checked first so a NULL column leaves the field null instead of
                    // taking the empty string DBNull.ToString() returns.
                    if (row["propertyName"] != System.DBNull.Value)
                        _propertyName = row["propertyName"].ToString();

                    if (row["propertyType"] != System.DBNull.Value)
                        _propertyType = row["propertyType"].ToString();

                    if (row["propertyValue"] != System.DBNull.Value)
                        _propertyValue = row["propertyValue"].ToString();
                }
                catch (Exception) { }
            }
        }

        public string PropertyName
        {
            get { return _propertyName; }
            set { _propertyName = value; }
        }

        public string PropertyType
        {
            get { return _propertyType; }
            set { _propertyType = value; }
        }

        public string PropertyValue
        {
            get { return _propertyValue; }
            set { _propertyValue = value; }
        }


        /// <summary>
        /// Adds a Properties record linked to the parent table through its InternalID, and returns
        /// whatever DatabaseGateway.Execute reports.
        /// </summary>
        protected override int InsertObject()
        {
            string sQuery = "INSERT INTO [Properties](propertyName,propertyType,propertyValue,tableId) " +
                                      "VALUES (@propertyName,@propertyType,@propertyValue,@tableId);";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // Null and empty both become an empty string, so the column never receives NULL. For
            // example, a null _propertyName sends @propertyName = ''.
            parameters.Add("@propertyName", string.IsNullOrEmpty(_propertyName) ? string.Empty : _propertyName);
            parameters.Add("@propertyType", string.IsNullOrEmpty(_propertyType) ? string.Empty : _propertyType);
            parameters.Add("@propertyValue", string.IsNullOrEmpty(_propertyValue) ? string.Empty : _propertyValue);
            parameters.Add("@tableId", _parent.InternalID);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }


        /// <summary>
        /// Rewrites every column of the record whose id equals _internalId. That includes tableId,
        /// which is taken again from the current parent's InternalID on each update.
        /// </summary>
        protected override int UpdateObject()
        {
            string sQuery = "UPDATE [Properties] SET propertyName=@propertyName, propertyType=@propertyType, propertyValue=@propertyValue, tableId=@tableId " +
                            "WHERE id=@propertyId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@propertyId", _internalId);
            parameters.Add("@propertyName", string.IsNullOrEmpty(_propertyName) ? string.Empty : _propertyName);
            parameters.Add("@propertyType", string.IsNullOrEmpty(_propertyType) ? string.Empty : _propertyType);
            parameters.Add("@propertyValue", string.IsNullOrEmpty(_propertyValue) ? string.Empty : _propertyValue);
            parameters.Add("@tableId", _parent.InternalID);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }


        /// <summary>
        /// Removes the record by id alone; no other table is touched.
        /// </summary>
        protected override int DeleteObject()
        {
            string sQuery = "DELETE FROM [Properties] WHERE id=@propertyId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@propertyId", _internalId);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }


        /// <summary>
        /// A property caches nothing, so there is nothing to reset.
        /// </summary>
        protected override void RefreshObject()
        {

        }
    }



    // --------------------------------
    // Element: Row

    public sealed class DatabaseCeRow : DatabaseCeObject
    {
        private string _rowName;
        /// <summary>
        /// Cache for the result of FetchCells. Null means the cells are not loaded yet, and
        /// RefreshObject sets it back to null.
        /// </summary>
        private DatabaseCeCell[] _cells;


        internal DatabaseCeRow(System.Data.SqlServerCe.SqlCeConnection connection, DatabaseCeTable table)
            : base(connection, table)
        {

        }

        internal DatabaseCeRow(System.Data.SqlServerCe.SqlCeConnection connection, DatabaseCeTable table, DataRow row)
            : base(connection, table, row)
        {
            if (row != null)
            {
                // Same pattern as the property constructor: any lookup failure is swallowed and
                // _rowName stays null.
                try
                {
                    if (row["rowName"] != System.DBNull.Value)
                        _rowName = row["rowName"].ToString();
                }
                catch (Exception) { }
            }
        }

        public string RowName
        {
            get { return _rowName; }
            set { _rowName = value; }
        }


        # region Cells

        /// <summary>
        /// Creates an empty cell attached to this row and sharing its connection. The Cells cache
        /// is not updated.
        /// </summary>
        public DatabaseCeCell NewCell()
        {
            return new DatabaseCeCell(_connection, this);
        }


        public DatabaseCeCell NewCell(DataRow dataRow)
        {
            return new DatabaseCeCell(_connection, this, dataRow);
        }


        public DatabaseCeCell[] Cells
        {
            get
            {
                // Cells load on first access and are reused afterward, so records added to the
                // database later show up only once RefreshObject has cleared the cache.
                if (_cells == null)
                {
                    _cells = FetchCells();
                }

                return _cells;
            }
        }

        public DatabaseCeCell[] FetchCells()
        {
            bool hasMoreRecords;
            // Passes -1 for both startRecords and maxRecords and discards the hasMoreRecords
            // result.
            return FetchCells(-1, -1, out hasMoreRecords);
        }

        public DatabaseCeCell[] FetchCells(int startRecords, int maxRecords, out bool hasMoreRecords)
        {
            // An InternalID of -1 makes the row call Insert and then Commit before querying, so
            // the @rowId filter uses the id InternalID reports after that.
            if (InternalID == -1)
            {
                Insert();
                Commit();
            }

            string sQuery = "SELECT * FROM [Cells] c WHERE c.rowId = @rowId";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@rowId", InternalID);

            // Paging arguments and hasMoreRecords go straight to PassthroughQuery. Each returned
            // DataRow becomes one cell, in the order the result table holds them.
            DataTable table = PassthroughQuery(sQuery, parameters, startRecords, maxRecords, out hasMoreRecords);

            DatabaseCeCell[] collection = new DatabaseCeCell[table.Rows.Count];
            for (int i = 0; i < table.Rows.Count; i++)
            {
                collection[i] = NewCell(table.Rows[i]);
            }

            return collection;
        }

        public int CellsCount
        {
            get
            {
                try
                {
                    // When the cells are loaded, the cached array's length is returned so the
                    // count matches Cells. Otherwise a COUNT(*) runs for this row's id without
                    // filling the cache.
                    if (_cells != null)
                    {
                        return _cells.Length;
                    }
                    else
                    {
                        string sQuery = "SELECT COUNT(*) FROM [Cells] c WHERE c.rowId=@rowId";
                        Dictionary<string, object> parameters = new Dictionary<string, object>();
                        parameters.Add("@rowId", InternalID);

                        DataTable table = PassthroughQuery(sQuery, parameters);
                        // COUNT(*) returns one row with one column, which is read as text and
                        // parsed. For example, five cells give "5" and then 5.
                        return int.Parse(table.Rows[0].ItemArray[0].ToString());
                    }
                }
                catch
                {
                    // Any failure, from the query or from the parse, returns -1 instead of
                    // throwing, so callers must treat -1 as an unknown count.
                    return -1;
                }
            }
        }

        # endregion


        protected override int InsertObject()
        {
            string sQuery = "INSERT INTO [Rows](rowName,tableId) " +
                                      "VALUES (@rowName,@tableId);";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // A null or empty name is stored as an empty string; tableId comes from the parent
            // table's InternalID.
            parameters.Add("@rowName", string.IsNullOrEmpty(_rowName) ? string.Empty : _rowName);
            parameters.Add("@tableId", _parent.InternalID);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }

        /// <summary>
        /// Rewrites rowName and tableId for the record whose id equals _internalId.
        /// </summary>
        protected override int UpdateObject()
        {
            string sQuery = "UPDATE [Rows] SET rowName=@rowName, tableId=@tableId " +
                            "WHERE id=@rowId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@rowId", _internalId);
            parameters.Add("@rowName", string.IsNullOrEmpty(_rowName) ? string.Empty : _rowName);
            parameters.Add("@tableId", _parent.InternalID);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }

        protected override int DeleteObject()
        {
            // Deletes only the Rows record; this statement does not touch Cells records whose
            // rowId points to it.
            string sQuery = "DELETE FROM [Rows] WHERE id=@rowId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@rowId", _internalId);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }

        protected override void RefreshObject()
        {
            // Dropping the cache sends the next Cells access back to the database, and makes
            // CellsCount run its COUNT(*) query instead of reading the cached array.
            _cells = null;
        }


        public DatabaseCeCell this[string cellName]
        {
            get
            {
                // Reading Cells triggers the lazy load. The first cell whose CellName equals
                // cellName under a case-sensitive ordinal comparison is returned, and null when
                // none match. For example, row["Total"] with no such cell gives null.
                foreach (DatabaseCeCell cell in this.Cells)
                {
                    if (cell.CellName.Equals(cellName))
                    {
                        return cell;
                    }
                }

                return null;
            }
        }
    }



    // --------------------------------
    // Element: Cell

    [TypeConverter(typeof(DatabaseCeConverter))]
    public sealed class DatabaseCeCell : DatabaseCeObject
    {
        private string _cellName;
        private string _cellValue;
        private string _cellType;


        internal DatabaseCeCell(System.Data.SqlServerCe.SqlCeConnection connection, DatabaseCeRow row)
            : base(connection, row)
        {

        }

        internal DatabaseCeCell(System.Data.SqlServerCe.SqlCeConnection connection, DatabaseCeRow row, DataRow dataRow) 
            : base(connection, row, dataRow)
        {
            // Unlike the property and row constructors there is no try/catch here. A DataRow
            // lacking cellName, cellType or cellValue throws out of this constructor, and with it
            // out of NewCell and FetchCells.
            if (dataRow != null)
            {
                if (dataRow["cellName"] != System.DBNull.Value)
                    _cellName = dataRow["cellName"].ToString();

                if (dataRow["cellType"] != System.DBNull.Value)
                    _cellType = dataRow["cellType"].ToString();

                if (dataRow["cellValue"] != System.DBNull.Value)
                    _cellValue = dataRow["cellValue"].ToString();
            }
        }
        
        public string CellName
        {
            get { return _cellName; }
            set { _cellName = value; }
        }

        public string CellValue
        {
            get { return _cellValue; }
            set { _cellValue = value; }
        }

        public string CellType
        {
            get { return _cellType; }
            set { _cellType = value; }
        }


        /// <summary>
        /// Adds a Cells record linked to the parent row through its InternalID. Null or empty
        /// fields are stored as empty strings.
        /// </summary>
        protected override int InsertObject()
        {
            string sQuery = "INSERT INTO [Cells](cellName,cellValue,cellType,rowId) " +
                                      "VALUES (@cellName,@cellValue,@cellType,@rowId);";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@cellName", string.IsNullOrEmpty(_cellName) ? string.Empty : _cellName);
            parameters.Add("@cellValue", string.IsNullOrEmpty(_cellValue) ? string.Empty : _cellValue);
            parameters.Add("@cellType", string.IsNullOrEmpty(_cellType) ? string.Empty : _cellType);
            parameters.Add("@rowId", _parent.InternalID);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }

        /// <summary>
        /// Rewrites every column of the cell whose id equals _internalId, including rowId taken
        /// from the parent row.
        /// </summary>
        protected override int UpdateObject()
        {
            string sQuery = "UPDATE [Cells] SET cellName=@cellName, cellValue=@cellValue, cellType=@cellType, rowId=@rowId " +
                            "WHERE id=@cellId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@cellId", _internalId);
            parameters.Add("@cellName", string.IsNullOrEmpty(_cellName) ? string.Empty : _cellName);
            parameters.Add("@cellValue", string.IsNullOrEmpty(_cellValue) ? string.Empty : _cellValue);
            parameters.Add("@cellType", string.IsNullOrEmpty(_cellType) ? string.Empty : _cellType);
            parameters.Add("@rowId", _parent.InternalID);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }

        protected override int DeleteObject()
        {
            string sQuery = "DELETE FROM [Cells] WHERE id=@cellId;";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@cellId", _internalId);

            return DatabaseGateway.Execute(_connection, sQuery, parameters);
        }

        /// <summary>
        /// A cell caches nothing, so refreshing does nothing.
        /// </summary>
        protected override void RefreshObject()
        {
            
        }
    }

    public sealed class DatabaseCeConverter : ExpandableObjectConverter
    {
        /// <summary>
        /// Returns a display string for the five known types whatever destinationType asks for; any
        /// other value falls through to ExpandableObjectConverter. Properties and cells use
        /// name=value: a name "Width" with value "10" gives "Width=10", and a null value gives
        /// "Width=", because concatenation treats null as empty.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is DatabaseCe)
            {
                DatabaseCe report = value as DatabaseCe;
                return report.DataSource;
            }
            else if (value is DatabaseCeTable)
            {
                DatabaseCeTable table = value as DatabaseCeTable;
                return table.TableName;
            }
            else if (value is DatabaseCeProperty)
            {
                DatabaseCeProperty prop = value as DatabaseCeProperty;
                return prop.PropertyName + "=" + prop.PropertyValue;
            }
            else if (value is DatabaseCeRow)
            {
                DatabaseCeRow row = value as DatabaseCeRow;
                return row.RowName;
            }
            else if (value is DatabaseCeCell)
            {
                DatabaseCeCell cell = value as DatabaseCeCell;
                return cell.CellName + "=" + cell.CellValue;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
