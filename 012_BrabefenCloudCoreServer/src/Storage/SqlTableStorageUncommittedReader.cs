/*
 * A read-side storage provider for SQL Server tables that serves Fetch, ExecuteQuery and Count
 * itself, and passes Create, Update, UpdateProperties and both Delete overloads straight to the
 * wrapped provider. Each read gets a connection through the retry policy, opens it, and switches
 * that session to READ UNCOMMITTED. It then builds SQL text from entity key parameters or from an
 * SqlFilterVisitor and maps the rows back through the output mapper. When a storage scope other
 * than the all-tenants literal is set, reads are narrowed to that tenant: the tenant is either
 * written onto the criteria entity or ANDed into the query options as a Tenant filter.
 * LargeQueueMessageInfo, defined alongside, builds unique file paths for oversized queue messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models.Mappers;

namespace Brabefen.Cloud.Core.Server.Storage
{
    public class SqlTableStorageUncommittedReader<T> : IEntityStorageProvider<T> where T : ITenantDataEntity
    {
        /// <summary>
        /// Fetch and Count look up each parameter's SourceColumn as a property of T, and use its
        /// ParameterName without the '@' as the column name.
        /// </summary>
        protected IEntityToSqlParameters<T> _inputMapper;
        protected IFromDataRecord<T> _outputMapper;
        private readonly string _connectionString;
        private readonly ITraceEventProvider _logger;
        private string _tableName;
        /// <summary>
        /// Null or empty means no tenant filter; the all-tenants literal also turns filtering off.
        /// </summary>
        private string _storageScope;
        IRetryPolicy _retry;
        private readonly IEntityStorageProvider<T> _inner;
        /// <summary>
        /// Stays None until the first HasCapability call fills it.
        /// </summary>
        private StorageCapabilities _capabilities = 0;

        /// <summary>
        /// Builds the output mapper from the resolver's factory for T. The table name comes from
        /// SqlTableAttribute on T or, failing that, from T's name.
        /// </summary>
        public SqlTableStorageUncommittedReader(
            string storageScope,
            string connectionString,
            IRetryPolicy retry,
            IEntityToSqlParameters<T> mapper,
            ITraceEventProvider logger,
            IObjectResolutionProvider resolver,
            IEntityStorageProvider<T> toWrap
            )
        {
            Guard.ArgumentNotNull(mapper, "mapper");
            this._inputMapper = mapper;

            Guard.ArgumentNotNull(retry, "retry");
            this._logger = logger;

            Guard.ArgumentNotNull(retry, "retry");
            this._retry = retry;

            Guard.ArgumentNotNullOrEmptyString(connectionString, "connectionString");
            this._connectionString = connectionString;

            Guard.ArgumentNotNull(resolver, "resolver");
            this._outputMapper = new FromDataRecord<T>(resolver.GetResolver<T>(), logger);

            Guard.ArgumentNotNull(toWrap, "toWrap");
            _inner = toWrap;
            _tableName = GetTableName(typeof(T));
            _storageScope = storageScope;
        }

        /// <summary>
        /// Same setup as the resolver overload, except that the output mapper creates entities with
        /// the given delegate.
        /// </summary>
        public SqlTableStorageUncommittedReader(
            string storageScope,
            string connectionString,
            IRetryPolicy retry,
            IEntityToSqlParameters<T> mapper,
            ITraceEventProvider logger,
            Func<T> creator,
            IEntityStorageProvider<T> toWrap
            )
        {
            Guard.ArgumentNotNull(mapper, "mapper");
            this._inputMapper = mapper;

            Guard.ArgumentNotNull(retry, "retry");
            this._logger = logger;

            Guard.ArgumentNotNull(retry, "retry");
            this._retry = retry;

            Guard.ArgumentNotNullOrEmptyString(connectionString, "connectionString");
            this._connectionString = connectionString;

            Guard.ArgumentNotNull(creator, "creator");
            this._outputMapper = new FromDataRecord<T>(creator, logger);

            Guard.ArgumentNotNull(toWrap, "toWrap");
            _inner = toWrap;
            _tableName = GetTableName(typeof(T));
            _storageScope = storageScope;
        }

        #region IEntityStorageProvider<T> Members

        public T Create(T entity)
        {
           return _inner.Create(entity);
        }



		#region Master Read Methods
		/// <summary>
		/// Returns the first row whose key columns match the entity's key values, or default(T)
		/// when no row matches.
		/// </summary>
		public T Fetch(T entityWithCriteria)
		{
			this._logger.TraceInfo("SqlTableStorage.DefaultFetchImpl: Mapping Entity");

            // Every SqlKey property must hold a non-blank value; otherwise
            // InvalidOperationException is thrown before any connection opens.
            if (!HasRequiredKeyData(entityWithCriteria))
            {
				throw new InvalidOperationException("SqlTableStorage.DefaultFetchImpl you must supply an entityWithCriteria argument with enough detail to uniquely identify a record.");
            }

            if (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%")
            {
                // Overwrites the caller's Tenant, so the mapped parameters carry the scope rather
                // than whatever tenant the entity held.
                entityWithCriteria.Tenant = _storageScope;
            }

			IEnumerable<SqlParameter> parameters = _inputMapper.MapFrom(entityWithCriteria);
			T returnVal = default(T);
		    Type t = typeof(T);
			using (SqlConnection cn = GetSqlConnection(this._connectionString))
			{
                cn.Open();
                // Must run after Open and before the SELECT, since it sets the isolation level for
                // this session.
                SetTransactionIsolation(cn);

                const string sqlWhereClauseFormat = "SELECT * FROM [{0}] WHERE {1}";
                const string keyColumnWhereClauseFormat = " [{0}]={1} AND ";
                StringBuilder keyWhereClause = new StringBuilder();
                foreach (var parameter in parameters)
                {
                    var property = t.GetProperty(parameter.SourceColumn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    // Only parameters whose source property carries SqlKey, or the Tenant property
                    // while scoped, join the WHERE clause; other mapped values play no part in
                    // matching.
                    if (property != null && ((property.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0) || (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%" && property.Name == "Tenant")))
                    {
                        //For each parameter that is also a key property on the datamodel, add it to the where clause
                        keyWhereClause.AppendFormat(keyColumnWhereClauseFormat, parameter.ParameterName.Replace("@", ""), parameter.ParameterName);
                    }
                }
                string keyWhereClauseConclause = keyWhereClause.ToString();
                // Drops the trailing " AND " (five characters), so " [Id]=@Id AND
                // [Tenant]=@Tenant AND " becomes " [Id]=@Id AND  [Tenant]=@Tenant". If no
                // parameter qualified, the builder is empty and Substring throws
                // ArgumentOutOfRangeException.
                keyWhereClauseConclause = keyWhereClauseConclause.Substring(0, keyWhereClauseConclause.Length - 5);
                var cmd = new SqlCommand(string.Format(sqlWhereClauseFormat, _tableName, keyWhereClauseConclause), cn);
                // All mapped parameters are attached, including ones the WHERE text does not
                // reference.
                cmd.Parameters.AddRange(parameters.ToArray());

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first row is read; any further matches are ignored.
                    if (dr.Read())
                    {
                        returnVal = this._outputMapper.MapFrom(dr);
                    }
                    dr.Close();
                }
                cn.Close();
			}

			return returnVal;
		}

		#endregion Master Read Methods

		public IEnumerable<T> ExecuteQuery(IFilterExpression query)
		{
			IQueryOptions queryOptions = FilterBuilder.QueryOptions(null, query, null);

			return this.ExecuteQuery(queryOptions);
		}

		public IEnumerable<T> ExecuteQuery(IQueryOptions queryOptions)
		{
			List<T> result = new List<T>();
			Type t = typeof(T);
		    // Adds the tenant test to the caller's options object, so passing the same options to
		    // another call ANDs the tenant test in again.
		    if (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%" && t.GetProperty("Tenant", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null)
		    {
                queryOptions.Where = FilterBuilder.And(FilterBuilder.IsEqual("Tenant", _storageScope), queryOptions.Where);
		    }

            SqlFilterVisitor visitor = new SqlFilterVisitor();

			using (SqlConnection cn = GetSqlConnection(this._connectionString))
			{
                cn.Open();
                SetTransactionIsolation(cn);

                string strSql = String.Empty;
                // Top takes precedence: Top > 0 pages with both Top and Skip, Skip alone drops
                // leading rows, and with neither the plain query runs.
                if (queryOptions.Top > 0)
                {
                    strSql = ConvertToSqlTextTopAndSkipResult(queryOptions, visitor, "TOP");
                }
                else if (queryOptions.Skip > 0)
                {
                    strSql = ConvertToSqlTextTopAndSkipResult(queryOptions, visitor, "SKIP");
                }
                else
                {
                    strSql = ConvertToSqlTextFullResult(queryOptions, visitor);
                }

                SqlCommand cmd = new SqlCommand(strSql, cn);
				// Parameters are read only after the text is built, because the visitor collects
				// them while parsing the filters.
				cmd.Parameters.AddRange(visitor.FilterParameters.ToArray());

                SqlDataAdapter dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = cmd;
				DataTable queryResult = new DataTable();
                // Fill loads the whole result into memory, so the connection closes before any
                // entity is mapped.
                dataAdapter.Fill(queryResult);
                cn.Close();

                using (DataTableReader dr = queryResult.CreateDataReader())
				{
					while (dr.Read())
					{
						result.Add(this._outputMapper.MapFrom(dr));
					}
					dr.Close();
				}
			}

			return result;
		}

		#region Master Update Methods
		public T UpdateProperties(T entity, IEnumerable<string> properties)
		{
            return _inner.UpdateProperties(entity, properties);
		}

        public T Update(T entity)
        {
            return _inner.Update(entity);
        }

        #endregion Master Update Methods

        public bool Delete(T entity)
        {
            return _inner.Delete(entity);
        }


        public int Delete(IQueryOptions queryOptions)
        {
            return _inner.Delete(queryOptions);
        }

        /// <summary>
        /// Counts rows whose SqlKey columns, plus Tenant while scoped, equal the entity's mapped
        /// values.
        /// </summary>
        public int Count(T entityWithCriteria)
        {
            this._logger.TraceInfo("SqlTableStorage.DefaultCountImpl: Mapping Entity");

            if (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%")
            {
                entityWithCriteria.Tenant = _storageScope;
            }

            IEnumerable<SqlParameter> parameters = _inputMapper.MapFrom(entityWithCriteria);
            int returnVal = 0;
            Type t = typeof(T);
            using (SqlConnection cn = GetSqlConnection(this._connectionString))
            {
                cn.Open();
                SetTransactionIsolation(cn);

                const string sqlWhereClauseFormat = "SELECT COUNT(*) FROM [{0}] WHERE {1}";
                const string keyColumnWhereClauseFormat = " [{0}]={1} AND ";
                StringBuilder keyWhereClause = new StringBuilder();
                foreach (var parameter in parameters)
                {
                    var property = t.GetProperty(parameter.SourceColumn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (property != null && ((property.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0) || (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%" && property.Name == "Tenant")))
                    {
                        //For each parameter that is also a key property on the datamodel, add it to the where clause
                        keyWhereClause.AppendFormat(keyColumnWhereClauseFormat, parameter.ParameterName.Replace("@", ""), parameter.ParameterName);
                    }
                }
                string keyWhereClauseConclause = keyWhereClause.ToString();
                // As in Fetch, the trailing " AND " is cut off, and an empty clause makes
                // Substring throw.
                keyWhereClauseConclause = keyWhereClauseConclause.Substring(0, keyWhereClauseConclause.Length - 5);
                var cmd = new SqlCommand(string.Format(sqlWhereClauseFormat, _tableName, keyWhereClauseConclause), cn);
                cmd.Parameters.AddRange(parameters.ToArray());

                var countResultNull = cmd.ExecuteScalar();
                // A null scalar leaves the count at 0.
                if (countResultNull != null)
                    returnVal = Convert.ToInt32(countResultNull);
                cn.Close();
            }

            return returnVal;
        }

        public int Count(IQueryOptions queryOptions)
        {
            int returnVal = 0;
            Type t = typeof(T);
            if (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%" && t.GetProperty("Tenant", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) != null)
            {
                queryOptions.Where = FilterBuilder.And(FilterBuilder.IsEqual("Tenant", _storageScope), queryOptions.Where);
            }
      
            SqlFilterVisitor visitor = new SqlFilterVisitor();
            // Only the WHERE part is parsed for a count; its text and parameters are ready before
            // the connection opens.
            visitor.ParseWhereFilter(queryOptions.Where, typeof(T));

            using (SqlConnection cn = GetSqlConnection(this._connectionString))
            {
                cn.Open();
                SetTransactionIsolation(cn);
                string sqlCommand = String.Format("SELECT COUNT(*) FROM [{0}] {1}", _tableName, visitor.FilterWhereClause);

                var cmd = new SqlCommand(sqlCommand, cn);
                cmd.Parameters.AddRange(visitor.FilterParameters.ToArray());

                var countResultNull = cmd.ExecuteScalar();
                if (countResultNull != null)
                    returnVal = Convert.ToInt32(countResultNull);
                cn.Close();
            }

            return returnVal;
        }

        #endregion IEntityStorageProvider<T> Members

        /// <summary>
        /// This method is to change the transaction isolation mode for a sql connection.
        /// This will also give us the volatile read semantic we need.
        /// </summary>
        /// <param name="cn"></param>
        private void SetTransactionIsolation(SqlConnection cn)
        {
            // Applied to this connection, the setting lets the statements that follow read rows
            // that other transactions have not yet committed, without waiting on their locks.
            SqlCommand cmd = cn.CreateCommand();
            cmd.CommandText = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;";
            cmd.ExecuteNonQuery();
        }

        private bool HasRequiredKeyData(T input)
        {
            // Have to have at least one key attribute defined
            // All key attributes need to have data
            if (input == null)
            {
                return false;
            }

            Type t = input.GetType();
			bool bHasKeyData = false;
			bool bKeyDataIsValid = true;
			foreach (PropertyInfo property in t.GetProperties())
			{
				if (property.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0)
				{
					bHasKeyData = true;
					if (string.IsNullOrWhiteSpace(Convert.ToString(property.GetValue(input))))
					{
						bKeyDataIsValid = false;
					}
				}
			}

			return bHasKeyData && bKeyDataIsValid;
        }


        /// <summary>
        /// The retry policy covers creating the connection object; each caller opens it afterwards.
        /// </summary>
        private SqlConnection GetSqlConnection(string cnStr)
        {
            return _retry.Execute(() => new SqlConnection(cnStr));
        }


        /// <summary>
        /// Without a Select, every column is returned as [Table].*. When an order clause exists, it
        /// is appended after the WHERE text.
        /// </summary>
        private string ConvertToSqlTextFullResult(IQueryOptions queryOptions, SqlFilterVisitor visitor)
        {
            string sqlQueryText = String.Empty;

            string filterSelectClause = String.Empty;
            if (queryOptions.Select != null)
            {
                visitor.ParseSelectFilter(queryOptions.Select, typeof(T));
                filterSelectClause = visitor.FilterSelectClause;
            }
            else
            {
                filterSelectClause = String.Format("[{0}].*", _tableName);
            }

            visitor.ParseWhereFilter(queryOptions.Where, typeof(T));

            if (queryOptions.OrderBy != null)
            {
                visitor.ParseOrderByFilter(queryOptions.OrderBy, typeof(T));
            }

            sqlQueryText = String.Format("SELECT {0} FROM [{1}] {2}", filterSelectClause, _tableName, visitor.FilterWhereClause);

            if (!String.IsNullOrWhiteSpace(visitor.FilterOrderByClause))
            {
                sqlQueryText = sqlQueryText + visitor.FilterOrderByClause;
            }

            return sqlQueryText;
        }

        private string ConvertToSqlTextTopAndSkipResult(IQueryOptions queryOptions, SqlFilterVisitor visitor, string sqlQueryType = "TOP")
        {
            string sqlQueryText = String.Empty;
            string filterSelectClause = String.Empty;
            string selectInSubQuery = String.Empty;
            // ROW_NUMBER needs an ordering, so with no OrderBy the rows are numbered in whatever
            // order the server returns them.
            string orderByClause = "Order By (select null)";

            //For Select part
            if (queryOptions.Select != null)
            {
                visitor.ParseSelectFilter(queryOptions.Select, typeof(T));
                filterSelectClause = visitor.FilterSelectClause;
                selectInSubQuery = filterSelectClause;
            }
            else
            {
                filterSelectClause = String.Format("[{0}].*", _tableName);
                // The outer query reads from the derived table, so with no Select it takes TBL.*,
                // which also returns the NUMBER column.
                selectInSubQuery = "TBL.*";
            }

            //For Where Part
            visitor.ParseWhereFilter(queryOptions.Where, typeof(T));

            //For Order By part
            if (queryOptions.OrderBy != null)
            {
                visitor.ParseOrderByFilter(queryOptions.OrderBy, typeof(T));
                orderByClause =  visitor.FilterOrderByClause;
            }

            // For TOP, rows numbered Skip+1 through Skip+Top are kept, so Skip 20 and Top 10 give
            // BETWEEN 21 AND 30. Otherwise rows numbered above Skip are kept, so Skip 20 starts at
            // row 21.
            if (sqlQueryType.Equals("TOP"))
                sqlQueryText = String.Format(
                    "SELECT {0} FROM ( SELECT ROW_NUMBER() OVER({1}) AS NUMBER, {2} FROM [{3}] {4}) AS TBL WHERE TBL.NUMBER BETWEEN {5} AND {6}",
                    selectInSubQuery, orderByClause, filterSelectClause, _tableName, visitor.FilterWhereClause, (queryOptions.Skip + 1).ToString(), (queryOptions.Skip + queryOptions.Top).ToString());
            else
                sqlQueryText = String.Format(
                    "SELECT {0} FROM ( SELECT ROW_NUMBER() OVER({1}) AS NUMBER, {2} FROM [{3}] {4}) AS TBL WHERE TBL.NUMBER > {5}",
                    selectInSubQuery, orderByClause, filterSelectClause, _tableName, visitor.FilterWhereClause, queryOptions.Skip.ToString());


            return sqlQueryText;
        }

        /// <summary>
        /// Answers from a fixed flag set that is filled on first use; any flag outside that set
        /// reports false.
        /// </summary>
        public bool HasCapability(StorageCapabilities toCheck)
        {
            // lazy load capabilities
            if (_capabilities == StorageCapabilities.None)
            {
                _capabilities |= StorageCapabilities.IsolatedModification;
                _capabilities |= StorageCapabilities.IsolatedReads;

                _capabilities |= StorageCapabilities.Count;
                _capabilities |= StorageCapabilities.Searching;
                _capabilities |= StorageCapabilities.Paging;
                _capabilities |= StorageCapabilities.BulkUpdate;

                // Add all
                _capabilities &= (StorageCapabilities)(-1);
            }

            // HasFlag is true only when every bit of toCheck is present, so a combined request
            // needs all of its flags.
            return _capabilities.HasFlag(toCheck);
        }


        /// <summary>
        /// Returns the TableName from SqlTableAttribute, searching inherited attributes too.
        /// Without the attribute it returns the plain type name and writes a trace line.
        /// </summary>
        private string GetTableName(Type t)
        {
            var tableName = t.Name;
            SqlTableAttribute attr = (SqlTableAttribute)Attribute.GetCustomAttribute(t, typeof(SqlTableAttribute), true);

            if (attr != null)
            {
                tableName = attr.TableName;
            }else{
                System.Diagnostics.Trace.WriteLine("The attribute was not found.");
            }

            return tableName;
        }
      
    }

    /// <summary>
    /// A Struct that contains information needed to Get a Queue Message that is to large for the Queue
    /// it currently includes the Path which references the File Location of the Queue Message
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public sealed class LargeQueueMessageInfo
    {
        /// <summary>
        /// Produces LargeMsgCache-&lt;queue&gt;\&lt;guid&gt;, so each message gets its own file
        /// under a per-queue folder.
        /// </summary>
        private const string PathNameFormat = @"LargeMsgCache-{0}\{1}";

        [System.Runtime.Serialization.DataMember()]
        public string FullPath { get; private set; }

        public LargeQueueMessageInfo()
        {
        }

        public static LargeQueueMessageInfo Create(string queueName)
        {
            // Null or empty queue names are rejected with ArgumentNullException.
            if (String.IsNullOrEmpty(queueName))
                throw new ArgumentNullException("_queueName");

            // The "N" format gives 32 hex digits without hyphens, so the file name has no
            // separators.
            return new LargeQueueMessageInfo() { FullPath = String.Format(PathNameFormat, queueName, Guid.NewGuid().ToString("N")) };
        }
    }
}
