/*
 * Stores and reads entities of type T in one SQL Server table, named by the SqlTable attribute on
 * T or else by T's type name. Each operation opens its own SqlConnection under the retry policy,
 * turns the entity into SqlParameters with the input mapper, and builds SQL text from those
 * parameters and the SqlKey and SqlReadOnly attributes on T's properties. Result rows are mapped
 * back into T by the FromDataRecord output mapper. The synchronous methods block on their async
 * counterparts. The scope read from the tenant provider at construction is written onto saved
 * entities and added to query filters, and the all-tenants marker is refused for writes and
 * deletes. Expansions build a second SqlTableStorage for the navigation property's element type
 * and call its ExecuteQuery once for each parent row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Text;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Client.Helper;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using System.Threading.Tasks;
using System.Threading;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.EntityStorage;

namespace Brabefen.Cloud.Core.Server.Storage
{
	public partial class SqlTableStorage<T> : IEntityStorageProvider<T>, IAsyncEntityStorageProvider<T>
		where T : ITenantDataEntity, new()
	{
		protected IEntityToSqlParameters<T> _inputMapper;
		protected IFromDataRecord<T> _outputMapper;

		private readonly string _account;
		private ITraceEventProvider _logger;
		private string _tableName;
		private string _storageScope;
		private IRetryPolicy _retry;
		private StorageCapabilities _capabilities;

		private static string ConfigSettingKeyToConnectionString(IConfigurationManager config, string configKey)
		{
			// A null or empty key falls back to the setting name "SqlStorage"; the setting's value
			// is returned as the connection string and is checked only later, by the other
			// constructor's guard.
			if (string.IsNullOrEmpty(configKey))
			{
				configKey = "SqlStorage";
			}
			return config.GetSetting(configKey);
		}

		public SqlTableStorage(string storageScope, string configSettingKey, IEntityToSqlParameters<T> mapper, ICoreServiceFactory factory)
			: this(new FauxTenantProvider(storageScope), new FauxConnectionStringProvider(ConfigSettingKeyToConnectionString(factory.GetConfigurationManager(), configSettingKey)), mapper, factory.GetRetryPolicy("SqlTableStorage"), factory.GetTraceManager()["EntityStorageComponent"])
		{ }

		public SqlTableStorage(ITenantProvider tenantProvider, IConnectionStringProvider connectionStringProvider, IEntityToSqlParameters<T> mapper, IRetryPolicy retryPolicy, ITraceEventProvider logger)
		{
			Guard.ArgumentNotNull(connectionStringProvider, "connectionStringProvider");
			// The connection string is read once here and validated; the provider itself is not
			// kept.
			string connectionString = connectionStringProvider.GetConnectionString();
			Guard.ArgumentNotNullOrEmptyString(connectionString, "connectionString");
			Guard.ArgumentNotNull(tenantProvider, "tenantProvider");
			Guard.ArgumentNotNull(mapper, "mapper");
			Guard.ArgumentNotNull(retryPolicy, "retryPolicy");
			Guard.ArgumentNotNull(logger, "logger");

			// _account holds the whole connection string; every operation opens a new
			// SqlConnection with it, and expansion storages are built from it too.
			_account = connectionString;
			// The tenant is read once, so this instance keeps the scope it was built with for its
			// whole life.
			_storageScope = tenantProvider.CurrentTenant;
			_inputMapper = mapper;
			// The output mapper creates a fresh T for each record it maps.
			_outputMapper = new FromDataRecord<T>(() => new T(), logger);
			_logger = logger;
			_tableName = GetTableName(typeof(T));
			_retry = retryPolicy;
			// Unsubscribing first keeps the static handler from being attached twice when one
			// retry policy is shared, as happens with the expansion storages that are handed this
			// same _retry.
			_retry.OnIsTransient -= _retry_OnIsTransient;
			_retry.OnIsTransient += _retry_OnIsTransient;
		}

		static void _retry_OnIsTransient(object sender, OnIsTransientEventArgs e)
		{
			// Only a SqlException is marked transient; every other exception type sets Result to
			// false.
			e.Result = e.Exception is SqlException;
		}

		#region IEntityStorageProvider<T>
		/// <summary> Writes an object to storage. </summary>
		/// <returns> The object as it is now represented in storage with any changes applied after the operation. </returns>
		public T Create(T entity)
		{
			Guard.ArgumentNotNull(entity, "entity");
			// Blocks until the async version finishes; GetResult rethrows the original exception
			// rather than wrapping it in an AggregateException.
			return CreateAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary> Gets an entity from storage based upon its keys. </summary>
		/// <param name="entityWithCriteria"> Serves as a search term, contains the keys required to perform a fetch </param>
		/// <returns> The item, if located; otherwise NULL. </returns>
		public T Fetch(T entityWithCriteria)
		{
			Guard.ArgumentNotNull(entityWithCriteria, "entityWithCriteria");
			return FetchAsync(entityWithCriteria, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary> Retrieves one or more records from the table; excepts a full <see cref="IFilterExpression"/>. </summary>
		/// <param name="query"> The filter used to query the storage container. </param>
		/// <returns> An <see cref="IEnumerable{TEntity}"/> object. </returns>
		public IEnumerable<T> ExecuteQuery(IFilterExpression query)
		{
			// The bare filter is wrapped into an IQueryOptions so both overloads share the same
			// query path.
			IQueryOptions queryOptions = FilterBuilder.QueryOptions(null, query, null);
			return ExecuteQuery(queryOptions);
		}

		/// <summary> Queries the SQL table and returns the items. </summary>
		/// <param name="queryOptions"> The query options. </param>
		/// <returns> An <see cref="IEnumerable{TEntity}"/> object. </returns>
		public IEnumerable<T> ExecuteQuery(IQueryOptions queryOptions)
		{
			Guard.ArgumentNotNull(queryOptions, "queryOptions");
			return ExecuteQueryAsync(queryOptions, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary> Updates the properties of an entity in persistent storage. </summary>
		/// <returns> The object as it is now represented in storage with any changes applied after the operation. </returns>
		public T UpdateProperties(T entity, IEnumerable<string> properties)
		{
			Guard.ArgumentNotNull(entity, "entity");
			Guard.ArgumentNotNull(properties, "properties");
			return UpdatePropertiesAsync(entity, properties, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		public T Update(T entity)
		{
			Guard.ArgumentNotNull(entity, "entity");
			return UpdateAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		public bool Delete(T entity)
		{
			Guard.ArgumentNotNull(entity, "entity");
			return DeleteAsync(entity, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		public int Delete(IQueryOptions queryOptions)
		{
			Guard.ArgumentNotNull(queryOptions, "queryOptions");
			return DeleteAsync(queryOptions, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		// For SQL, this is generally going to be 1 for an exact match or 0 for not found.
		public int Count(T entityWithCriteria)
		{
			Guard.ArgumentNotNull(entityWithCriteria, "entityWithCriteria");
			// Runs a full Fetch and reports 1 if a row came back, else 0.
			return Fetch(entityWithCriteria) == null ? 0 : 1;
		}

		/// <summary>
		/// Counts the entities matching the query options given
		/// </summary>
		/// <param name="queryOptions">The query options</param>
		/// <returns>The count of entities</returns>
		public int Count(IQueryOptions queryOptions)
		{
			Guard.ArgumentNotNull(queryOptions, "queryOptions");
			return CountAsync(queryOptions, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		#endregion

		#region Implementation of IAsyncEntityStorageProvider<T>

		public async Task<T> CreateAsync(T entity, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(entity, "entity");
			// Writes under the all-tenants marker are refused before any mapping or connection
			// work.
			if (_storageScope == "$$%%alltenants$$%%")
			{
				throw new Exception("AllTenancy scope not allowed on writes.");
			}
			// A non-empty scope overwrites whatever Tenant the caller set, so the row is saved
			// under this instance's tenant; an empty scope leaves Tenant as given.
			if (!string.IsNullOrEmpty(_storageScope))
			{
				entity.Tenant = _storageScope;
			}

			var rowToSave = _inputMapper.MapFrom(entity);
			Type type = typeof(T);

			using (var cn = new SqlConnection(_account))
			{
				// Only opening the connection goes through the retry policy; the INSERT itself
				// runs once.
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);

				string columnFormat = "[{0}],";
				string insertedColumnFormat = "Inserted.[{0}],";
				string parameterFormat = "{0},";
				string columnWithDataTypeFormat = "[{0}] {1},";
				StringBuilder columns = new StringBuilder();
				StringBuilder parameters = new StringBuilder();
				StringBuilder columnsWithDataTypes = new StringBuilder();
				StringBuilder insertedParams = new StringBuilder();
				// A parameter joins the insert only if its SourceColumn names a property on T,
				// public or not, that lacks SqlReadOnly.
				foreach (SqlParameter p in rowToSave)
				{
					var prop = type.GetProperty(p.SourceColumn,
						BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					if (prop != null && prop.GetCustomAttributes(typeof (SqlReadOnlyAttribute), true).Length == 0)
					{
						// Column names come from the parameter name with "@" removed, not from
						// SourceColumn. For parameter "@Name" of type NVarChar the four lists gain
						// "[Name]," "@Name," "[Name] nvarchar(max)," and "Inserted.[Name],".
						columns.AppendFormat(columnFormat, p.ParameterName.Replace("@", ""));
						parameters.AppendFormat(parameterFormat, p.ParameterName);
						columnsWithDataTypes.AppendFormat(columnWithDataTypeFormat, p.ParameterName.Replace("@", ""), GetCTEColumnDataTypeFromParameter(p));
						insertedParams.AppendFormat(insertedColumnFormat, p.ParameterName.Replace("@", ""));
					}
				}
				// Each fragment ends in a comma, so the last one is trimmed off every list.
				var colsString = columns.ToString().TrimEnd(',');
				var paramsString = parameters.ToString().TrimEnd(',');
				var ctesColumnsWithDataTypes = columnsWithDataTypes.ToString().TrimEnd(',');
				var insertedParamsString = insertedParams.ToString().TrimEnd(',');

				// The inserted values are captured through OUTPUT INTO a table variable and then
				// selected, so ReadEntityAsync reads one row holding the values as the table
				// stored them.
				SqlCommand command = new SqlCommand(string.Format("DECLARE @MyTableVar table({0}); INSERT INTO [{1}] ({2}) OUTPUT {3} INTO @MyTableVar VALUES ({4}); SELECT * FROM @MyTableVar", ctesColumnsWithDataTypes, _tableName, colsString, insertedParamsString, paramsString), cn);
				// Every mapped parameter is bound, including ones left out of the column lists;
				// those simply go unreferenced.
				command.Parameters.AddRange(rowToSave.ToArray());

				return await ReadEntityAsync(command, cancellationToken).ConfigureAwait(false);
			}

		}

		private static string GetCTEColumnDataTypeFromParameter(SqlParameter p)
		{
			// Picks the column type for the table variable. Variable-length types widen to max so
			// any inserted value fits. A decimal with Precision 18 and Scale 2 gives
			// "decimal(18,2)"; with Precision 0 it falls back to the enum name "Decimal". Other
			// types use the enum name, such as "Int" or "UniqueIdentifier".
			switch (p.SqlDbType.ToString().ToLower())
			{
				case "nvarchar":
					return "nvarchar(max)";
				case "binary":
					return "varbinary(max)";
				case "varbinary":
					return "varbinary(max)";
				case "varchar":
				case "char":
					return "varchar(max)";
				case "decimal":
					return p.Precision > 0 ? string.Format("decimal({0},{1})", p.Precision, p.Scale) : p.SqlDbType.ToString();
				default:
					return p.SqlDbType.ToString();
			}
		}

		public async Task<T> FetchAsync(T entity, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(entity, "entity");
			// Called before mapping, so whatever it changes on the entity is reflected in the
			// parameters.
			entity.EnsureSqlKey();

			// On reads the all-tenants marker leaves Tenant as supplied, and
			// GetSingleEntityWhereClause then leaves out the tenant condition, so the fetch can
			// match any tenant.
			if (!string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%")
			{
				entity.Tenant = _storageScope;
			}

			var parameters = _inputMapper.MapFrom(entity);

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);

				// The WHERE clause covers the SqlKey columns, plus Tenant when a real scope is
				// set.
				var whereClause = GetSingleEntityWhereClause(parameters);

				SqlCommand command = new SqlCommand(string.Format("SELECT * FROM [{0}] WHERE {1}", _tableName, whereClause), cn);
				// All mapped parameters are bound, though only the key and tenant ones appear in
				// the WHERE clause.
				command.Parameters.AddRange(parameters.ToArray());

				// Returns the first row mapped to T, or default(T) when nothing matched.
				return await ReadEntityAsync(command, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<IEnumerable<T>> ExecuteQueryAsync(IQueryOptions queryOptions, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(queryOptions, "queryOptions");

			List<T> retValue = new List<T>();
			// The scope is applied before the visitor parses Where, so it is part of the generated
			// SQL.
			queryOptions.AddStorageScope<T>(_storageScope);
			queryOptions.EnsureKeyPropertyInSelectClause<T>();

			// Expansion metadata is resolved once for each query, not for each row. The implicit
			// caller name "ExecuteQueryAsync" becomes "ExecuteQuery" inside GetExpandClauses,
			// which selects the child storage's synchronous overload.
			var expandClauseCache = GetExpandClauses(queryOptions.Expand, typeof(T));

			// One visitor gathers the select, where and order-by text together with the parameters
			// for this query.
			SqlFilterVisitor visitor = new SqlFilterVisitor();

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);

				string queryText = string.Empty;

				// Top wins when both are set; Skip alone uses the SKIP form, and neither uses the
				// plain query.
				if (queryOptions.Top > 0)
				{
					queryText = ConvertToSqlTextTopAndSkipResult(queryOptions, visitor,"TOP");
				}
				else if (queryOptions.Skip > 0)
				{
					queryText = ConvertToSqlTextTopAndSkipResult(queryOptions, visitor,"SKIP");
				}
				else
				{
					queryText = ConvertToSqlTextFullResult(queryOptions, visitor);
				}

				// Debug.WriteLine is compiled only into builds that define DEBUG.
				Debug.WriteLine(queryText);

				SqlCommand command = new SqlCommand(queryText, cn);
				command.Parameters.AddRange(visitor.FilterParameters.ToArray());

				using (var rdr = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
				{
					while (await rdr.ReadAsync(cancellationToken).ConfigureAwait(false))
					{
						var entity = _outputMapper.MapFrom(rdr);
						if (queryOptions.Expand != null && queryOptions.Expand.Count() > 0 && expandClauseCache.Count > 0)
						{
							foreach (var expandClause in queryOptions.Expand)
							{
								// A clone is used because its Where is rewritten below with this
								// row's key, and the next row needs the original.
								var expandQueryOptions = Clone(expandClause);

								var propertyNameNode = expandClause.NavigationProperty as PropertyNameNode;

								var expandInfo = expandClauseCache.FirstOrDefault(info => info.Property == propertyNameNode.PropertyName);
								if (expandInfo == null)
								{
									continue;
								}
								// The parent's key value becomes the child filter. A parent Id of
								// 42 gives ForeignKey == 42, ANDed with the expansion's own Where.
								var key = entity.GetType().GetProperty(expandInfo.PrimaryKey).GetValue(entity);
								expandQueryOptions.Where = FilterBuilder.And(FilterBuilder.IsEqual(expandInfo.ForeignKey, key), expandQueryOptions.Where);

								// This invokes the child storage's ExecuteQuery on its own
								// connection while this reader is still open, so each parent row
								// costs one extra query for each expansion.
								var instanceObj = expandInfo.MethodInfo.Invoke(expandInfo.MethodParam, new object[] { expandQueryOptions });

								if (entity != null)
								{
									// The property is found case-insensitively, and SetValue
									// throws unless its type accepts the child query's IEnumerable
									// result.
									var prop = entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(p => p.Name.Equals(propertyNameNode.PropertyName, StringComparison.InvariantCultureIgnoreCase));
									if (prop != null)
									{
										prop.SetValue(entity, instanceObj);
									}
								}
							}
						}
						retValue.Add(entity);
					}
				}
			}

			return retValue;
		}

		public Task<T> UpdateAsync(T entity, CancellationToken cancellationToken)
		{
			// A plain Update re-reads the whole row as its result.
			return UpdateAsync(entity, ResultPreference.Full, cancellationToken);
		}

		public async Task<T> UpdateAsync(T entity, ResultPreference resultPreference, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(entity, "entity");
			if (_storageScope == "$$%%alltenants$$%%")
			{
				throw new Exception("AllTenancy scope not allowed on writes.");
			}
			entity.EnsureSqlKey();
			if (!string.IsNullOrEmpty(_storageScope))
			{
				entity.Tenant = _storageScope;
			}

			var rowToSave = _inputMapper.MapFrom(entity);
			// This placeholder stands only until a SqlKey parameter is found; the last key
			// parameter seen replaces it.
			SqlParameter keyParameter = new SqlParameter("@defaultKey", SqlDbType.UniqueIdentifier, 0, "Id");
			Type type = typeof(T);

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);
				string setFormat = " [{0}]={1}, ";
				string keyConditionFormat = " [{0}]={1} AND ";

				StringBuilder restrictions = new StringBuilder();
				StringBuilder setProps = new StringBuilder();
				foreach (SqlParameter p in rowToSave)
				{
					var prop = type.GetProperty(p.SourceColumn,
						BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					// A key column restricts the WHERE clause, and unless it is also SqlReadOnly
					// it appears in SET too, assigned its own value.
					if (prop != null && prop.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0)
					{
						// key: restrict to this record
						restrictions.AppendFormat(keyConditionFormat, p.ParameterName.Replace("@", ""), p.ParameterName);
						keyParameter = p;
					}
					if (prop != null && prop.GetCustomAttributes(typeof(SqlReadOnlyAttribute), true).Length == 0)
					{// not readonly - is editable
						setProps.AppendFormat(setFormat, p.ParameterName.Replace("@", ""), p.ParameterName);
					}
				}
				var conditions = restrictions.ToString();
				// Removes the trailing " AND " (5 characters), so " [Id]=@Id AND " becomes "
				// [Id]=@Id". At least one SqlKey parameter is needed; with none, Substring gets a
				// negative length and throws ArgumentOutOfRangeException.
				conditions = conditions.Substring(0, conditions.Length - 5);

				// Trims the trailing ", " left by the last SET fragment.
				var setstmt = setProps.ToString().TrimEnd(',', ' ');

				var query = string.Format("UPDATE [{0}] SET {1} WHERE {2}", _tableName, setstmt, conditions);
				SqlCommand command = new SqlCommand(query, cn);

				command.Parameters.AddRange(rowToSave.ToArray());
				// The affected row count is not checked, so the result is built even when no row
				// matched the key.
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				// A SqlParameter can belong to only one SqlParameterCollection, so the parameters
				// are cleared before PreferredResult adds them to a new command.
				command.Parameters.Clear();

				// Properties are passed as null here, which turns a Partial preference into
				// KeyOnly.
				return await PreferredResult(null, resultPreference, rowToSave.ToList(), keyParameter, cn, conditions, cancellationToken);
			}
		}

		public Task<T> UpdatePropertiesAsync(T entity, IEnumerable<string> properties, CancellationToken cancellationToken)
		{
			// Updating chosen properties defaults to a partial re-read of just those columns.
			return UpdatePropertiesAsync(entity, properties, ResultPreference.Partial, cancellationToken);
		}

		public async Task<T> UpdatePropertiesAsync(T entity, IEnumerable<string> properties, ResultPreference resultPreference, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(entity, "entity");
			Guard.ArgumentNotNull(properties, "properties");
			if (_storageScope == "$$%%alltenants$$%%")
			{
				throw new Exception("AllTenancy scope not allowed on writes.");
			}
			entity.EnsureSqlKey();
			if (!string.IsNullOrEmpty(_storageScope))
			{
				entity.Tenant = _storageScope;
			}

			var rowToSave = _inputMapper.MapFrom(entity);
			Type type = typeof(T);
			// Only the parameters the generated SQL refers to are collected: the keys and the
			// chosen columns.
			List<SqlParameter> updatedParameters = new List<SqlParameter>();
			SqlParameter keyParameter = new SqlParameter("@defaultKey", SqlDbType.UniqueIdentifier, 0, "Id");

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);
				string setFormat = " [{0}]={1}, ";
				string keyConditionFormat = " [{0}]={1} AND ";

				StringBuilder restrictions = new StringBuilder();
				StringBuilder setProps = new StringBuilder();
				foreach (SqlParameter p in rowToSave)
				{
					var prop = type.GetProperty(p.SourceColumn,
						BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					if (prop != null && prop.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0)
					{
						// key: restrict to this record
						restrictions.AppendFormat(keyConditionFormat, p.ParameterName.Replace("@", ""), p.ParameterName);
						updatedParameters.Add(p);
						keyParameter = p;
					}
					if (prop != null && prop.GetCustomAttributes(typeof(SqlReadOnlyAttribute), true).Length == 0)
					{// not readonly - is editable
						// The name match is exact and case-sensitive on SourceColumn; LastModified
						// is set whenever it is mapped and not read-only, even if it was not
						// requested.
						if (properties.Contains(p.SourceColumn) || p.SourceColumn == "LastModified")
						{
							setProps.AppendFormat(setFormat, p.ParameterName.Replace("@", ""), p.ParameterName);
							// A key that is also in the requested list was already added; adding
							// the same SqlParameter to a collection twice would throw.
							if (!updatedParameters.Contains(p))
							{
								updatedParameters.Add(p);
							}
						}
					}
				}
				var conditions = restrictions.ToString();
				conditions = conditions.Substring(0, conditions.Length - 5);

				var setstmt = setProps.ToString().TrimEnd(',', ' ');

				var query = string.Format("UPDATE [{0}] SET {1} WHERE {2}", _tableName, setstmt,
										  conditions);
				SqlCommand command = new SqlCommand(query, cn);

				// Binding only the collected parameters keeps the command to those the SQL text
				// refers to.
				command.Parameters.AddRange(updatedParameters.ToArray());
				await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				command.Parameters.Clear();

				return await PreferredResult(properties, resultPreference, updatedParameters, keyParameter, cn, conditions, cancellationToken);
			}
		}

		private async Task<T> PreferredResult(IEnumerable<string> properties, ResultPreference resultPreference, List<SqlParameter> updatedParameters, SqlParameter keyParameter, SqlConnection cn, string conditions, CancellationToken cancellationToken)
		{

			// With no property list, Partial drops to KeyOnly, since there would be no columns to
			// select; Full is kept.
			if (properties == null || properties.Count() == 0)
			{
				if (resultPreference == ResultPreference.Partial)
				{
					resultPreference = ResultPreference.KeyOnly;
				}
			}

			// An unrecognised preference returns this fresh, unpopulated T.
			T retValue = new T();
			switch (resultPreference)
			{
				case ResultPreference.Full:
					{
						// Re-reads the row with the same WHERE text and parameters, on the
						// connection that is still open.
						SqlCommand command = new SqlCommand(string.Format("SELECT * FROM [{0}] WHERE {1}", _tableName, conditions), cn);
						command.Parameters.AddRange(updatedParameters.ToArray());
						retValue = await ReadEntityAsync(command, cancellationToken).ConfigureAwait(false);
					}
					break;
				case ResultPreference.Partial:
					{
						// Each name is bracketed with any "]" doubled, so "a]b" becomes "[a]]b]".
						var cols = properties.Select(prop => string.Format("[{0}]", prop.Replace("]", "]]")));
						// The key column comes first, taken from the key parameter's SourceColumn,
						// so the mapped result carries the key and the listed columns.
						SqlCommand command = new SqlCommand(string.Format("SELECT [{0}], {1} FROM [{2}] WHERE {3}", keyParameter.SourceColumn, string.Join(",", cols), _tableName, conditions), cn);
						command.Parameters.AddRange(updatedParameters.ToArray());
						retValue = await ReadEntityAsync(command, cancellationToken).ConfigureAwait(false);
					}
					break;
				case ResultPreference.KeyOnly:
					// No database call is made: a one-field record holding the key's name and
					// value is mapped into a new T.
					IDataRecord record = new FauxDataRecord(new Dictionary<string, object>() { { keyParameter.SourceColumn, keyParameter.Value } });
					retValue = _outputMapper.MapFrom(record);
					break;
				default:
					break;
			}
			return retValue;
		}

		public async Task<bool> DeleteAsync(T entity, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(entity, "entity");
			if (_storageScope == "$$%%alltenants$$%%")
			{
				throw new Exception("AllTenancy scope not allowed on deletes.");
			}
			entity.EnsureSqlKey();
			if (!string.IsNullOrEmpty(_storageScope))
			{
				// ReSharper disable once PossibleNullReferenceException
				entity.Tenant = _storageScope;
			}
			var parameters = _inputMapper.MapFrom(entity);

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);

				var whereClause = GetSingleEntityWhereClause(parameters);

				// @@ROWCOUNT is returned as the scalar, giving the number of rows the DELETE
				// removed.
				SqlCommand command = new SqlCommand(string.Format("DELETE FROM [{0}] WHERE {1}; SELECT @@ROWCOUNT", _tableName, whereClause), cn);
				command.Parameters.AddRange(parameters.ToArray());

				var rowCount = await ReadCountAsync(command, cancellationToken).ConfigureAwait(false);
				// True when at least one row was deleted; false when nothing matched, with no
				// exception.
				return rowCount >= 1;
			}
		}

		public async Task<int> DeleteAsync(IQueryOptions queryOptions, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(queryOptions, "queryOptions");
			if (_storageScope == "$$%%alltenants$$%%")
			{
				throw new Exception("AllTenancy scope not allowed on deletes.");
			}
			// Paging options are rejected outright, rather than ignored, before the connection is
			// opened.
			if (queryOptions.Top > 0)
			{
				throw new NotImplementedException("TOP syntax is not supported for delete.");
			}
			if (queryOptions.Skip > 0)
			{
				throw new NotImplementedException("SKIP syntax is not supported for delete.");
			}

			// The scope is added before the Where filter is parsed, so batch deletes stay within
			// this tenant.
			queryOptions.AddStorageScope<T>(_storageScope);
			SqlFilterVisitor visitor = new SqlFilterVisitor();

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);

				visitor.ParseWhereFilter(queryOptions.Where, typeof(T));

				// Deletes in batches of up to 5000 rows with a half-second pause between them,
				// until a batch removes nothing, then returns the total. For 12,000 matching rows
				// the batches remove 5000, 5000, 2000 and 0, so the total is 12000. The bigint
				// total goes through Convert.ToInt32 and throws OverflowException above
				// int.MaxValue.
				var query = string.Format(@"  declare @rc bigint=1
                        declare @rcTotal bigint=0
                        while (@rc > 0)
                        begin
                            delete top(5000) from [{0}] {1};
                            set @rc=@@ROWCOUNT
                            set @rcTotal = @rcTotal + @rc
                            waitfor delay '00:00:00.500'
                        end
                        select @rcTotal;", _tableName, visitor.FilterWhereClause);
				SqlCommand command = new SqlCommand(query, cn);

				// CommandTimeout is in seconds, so this allows about five and a half hours for the
				// whole loop.
				command.CommandTimeout = 20000;

				command.Parameters.AddRange(visitor.FilterParameters.ToArray());

				return await ReadCountAsync(command, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<int> CountAsync(IQueryOptions queryOptions, CancellationToken cancellationToken)
		{
			Guard.ArgumentNotNull(queryOptions, "queryOptions");

			queryOptions.AddStorageScope<T>(_storageScope);
			SqlFilterVisitor visitor = new SqlFilterVisitor();
			// The filter is parsed before the connection opens, so a bad filter fails without
			// touching the database.
			visitor.ParseWhereFilter(queryOptions.Where, typeof(T));

			using (var cn = new SqlConnection(_account))
			{
				await _retry.ExecuteAsync(() => cn.OpenAsync(cancellationToken)).ConfigureAwait(false);

				SqlCommand command = new SqlCommand(string.Format("SELECT COUNT(*) FROM [{0}] {1}", _tableName, visitor.FilterWhereClause), cn);
				command.Parameters.AddRange(visitor.FilterParameters.ToArray());

				return await ReadCountAsync(command, cancellationToken).ConfigureAwait(false);
			}
		}
		#endregion

		#region private helpers

		private async Task<T> ReadEntityAsync(SqlCommand command, CancellationToken cancellationToken)
		{
			// Only the first row of the first result set is mapped, and the reader is disposed
			// when the method returns.
			using (var rdr = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
			{
				// Assuming our caller expects the order of the command execution is the one row order in the result set, any remaining rows in the result set are bunk and should be ignored.
				if (await rdr.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					return _outputMapper.MapFrom(rdr);
				}
			}
			return default(T);
		}

		// Initial purpose for readcount: displaying count results.
		private async Task<int> ReadCountAsync(SqlCommand command, CancellationToken cancellationToken)
		{
			// ExecuteScalar returns the first column of the first row, or null when there are no
			// rows, which maps to 0.
			object count = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
			if (count != null)
			{
				return Convert.ToInt32(count);
			}
			return 0;
		}

		private string GetSingleEntityWhereClause(IEnumerable<SqlParameter> parameters)
		{
			string keyConditionFormat = " [{0}]={1} AND ";

			StringBuilder restrictions = new StringBuilder();
			Type type = typeof(T);
			foreach (SqlParameter p in parameters)
			{
				var prop = type.GetProperty(p.SourceColumn,
						BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				if (prop != null)
				{
					bool isKey = prop.GetCustomAttributes(typeof(SqlKeyAttribute), true).Length > 0;
					// The tenant condition is added only under a real scope, never under the
					// all-tenants marker. For parameters @Id (key) and @Tenant the text becomes "
					// [Id]=@Id AND  [Tenant]=@Tenant AND " before trimming.
					bool tenantRestricted = !string.IsNullOrEmpty(_storageScope) && _storageScope != "$$%%alltenants$$%%" && prop.Name == "Tenant";
					if (isKey || tenantRestricted)
					{
						restrictions.AppendFormat(keyConditionFormat, p.ParameterName.Replace("@", ""), p.ParameterName);
					}
				}
			}

			var retValue = restrictions.ToString();
			// Trims the final " AND "; with no key and no tenant condition the length goes
			// negative and Substring throws.
			retValue = retValue.Substring(0, retValue.Length - 5);
			return retValue;
		}

		private string ConvertToSqlTextFullResult(IQueryOptions queryOptions, SqlFilterVisitor visitor)
		{
			var queryText = string.Empty;
			var selectClause = string.Empty;

			if (queryOptions.Select != null)
			{
				//Apply SELECT filtering if specified
				visitor.ParseSelectFilter((queryOptions.Select), typeof(T));
				selectClause = visitor.FilterSelectClause;
			}
			else
			{
				// Without a projection, every column of the table is selected.
				selectClause = string.Format("[{0}].*", _tableName);
			}

			visitor.ParseWhereFilter(queryOptions.Where, typeof(T));

			if (queryOptions.OrderBy != null)
			{
				visitor.ParseOrderByFilter(queryOptions.OrderBy, typeof(T));
			}

			//Compose the Query
			queryText = string.Format("SELECT {0} FROM [{1}] {2}", selectClause, _tableName, visitor.FilterWhereClause);
			// The order-by text is appended directly after the where text.
			if (!string.IsNullOrWhiteSpace(visitor.FilterOrderByClause))
			{
				queryText += visitor.FilterOrderByClause;
			}

			return queryText;
		}

		private string ConvertToSqlTextTopAndSkipResult(IQueryOptions queryOptions, SqlFilterVisitor visitor, string sqlQueryType = "TOP")
		{
			var queryText = string.Empty;
			var selectClause = string.Empty;
			var selectClauseForTBL = string.Empty;
			// ROW_NUMBER needs an OVER ordering; "(select null)" satisfies that when no OrderBy is
			// given, and row numbering then follows no defined order.
			string orderByClause = "Order By (select null)";

			if (queryOptions.Select != null)
			{
				//Apply SELECT filtering if specified
				visitor.ParseSelectFilter((queryOptions.Select), typeof(T));
				selectClause = visitor.FilterSelectClause;
				selectClauseForTBL = selectClause;
			}
			else
			{
				selectClause = string.Format("[{0}].*", _tableName);
				// TBL.* also returns the NUMBER column, which reaches the output mapper as an
				// extra field.
				selectClauseForTBL = "TBL.*";
			}

			visitor.ParseWhereFilter(queryOptions.Where, typeof(T));
			if (queryOptions.OrderBy != null)
			{
				visitor.ParseOrderByFilter(queryOptions.OrderBy, typeof(T));
				orderByClause = visitor.FilterOrderByClause;
			}
			// TOP returns rows Skip+1 through Skip+Top: Skip 20 and Top 10 give BETWEEN 21 AND 30.
			// The SKIP form returns every row numbered above Skip.
			if (sqlQueryType.Equals("TOP"))
			{
				queryText = string.Format("SELECT {0} " +
									 "FROM ( " +
									 "SELECT ROW_NUMBER() OVER({1}) " +
									 "AS NUMBER, {2} " +
									 "FROM [{3}] {4}" +
									 ") AS TBL " +
									 "WHERE TBL.NUMBER " +
									 "BETWEEN " +
									 "{5} " +
									 "AND " +
									 "{6}", selectClauseForTBL, orderByClause, selectClause, _tableName, visitor.FilterWhereClause, (queryOptions.Skip + 1).ToString(), (queryOptions.Skip + queryOptions.Top).ToString());
			}
			else
			{
				queryText = string.Format("SELECT {0} " +
									 "FROM ( " +
									 "SELECT ROW_NUMBER() OVER({1}) " +
									 "AS NUMBER, {2} " +
									 "FROM [{3}] {4}" +
									 ") AS TBL " +
									 "WHERE TBL.NUMBER > " +
									 "{5}", selectClauseForTBL, orderByClause, selectClause, _tableName, visitor.FilterWhereClause, queryOptions.Skip.ToString());
			}			
		
			return queryText;
		}

		private List<dynamic> GetExpandClauses(IEnumerable<IExpandQueryOptions> expandClauses, Type type,
			[System.Runtime.CompilerServices.CallerMemberName] string methodName = "")
		{
			List<dynamic> expandInfoCache = new List<dynamic>();
			methodName = methodName.Replace("Async", string.Empty);
			if (expandClauses != null && expandClauses.Count() > 0)
			{
				foreach (var expandClause in expandClauses)
				{
					var propertyNameNode = expandClause.NavigationProperty as PropertyNameNode;

					var prop =
						type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
							.FirstOrDefault(
								p => p.Name.Equals(propertyNameNode.PropertyName, StringComparison.InvariantCultureIgnoreCase));
					// Only generic enumerable properties can be expanded; any other named property
					// is dropped here, and the row loop later skips it.
					if (prop != null && prop.PropertyType.IsGenericType && IsEnumerableType(prop.PropertyType))
					{
						dynamic expandInfo = new ExpandoObject();

						object methType = null;

						var genericArgument = prop.PropertyType.GetGenericArguments().FirstOrDefault();
						expandInfo.Property = propertyNameNode.PropertyName;
						// The parent key is the first public property with SqlKey; the foreign key
						// is the first child property whose SqlForeignKey names this table,
						// compared without case. If either is missing, reading Name throws
						// NullReferenceException.
						expandInfo.PrimaryKey = type.GetProperties().FirstOrDefault(keyProp => keyProp.IsDefined(typeof(SqlKeyAttribute))).Name;
						expandInfo.ForeignKey = genericArgument.GetProperties().FirstOrDefault(fkProp => fkProp.GetCustomAttribute<SqlForeignKeyAttribute>() != null && fkProp.GetCustomAttribute<SqlForeignKeyAttribute>().TableName.Equals(_tableName, StringComparison.OrdinalIgnoreCase)).Name;
						expandInfo.MethodInfo = GetExecuteQueryMethodInfo(methodName, genericArgument, out methType);
						expandInfo.MethodParam = methType;

						expandInfoCache.Add(expandInfo);
					}
				}
			}

			return expandInfoCache;
		}

		private MethodInfo GetExecuteQueryMethodInfo(string methodName, Type type, out dynamic sqlTableStorage)
		{
			// The child storage gets a ToSqlParameters mapper for the element type and shares this
			// instance's scope, connection string, retry policy and logger through the
			// five-argument constructor.
			var expandMap = Activator.CreateInstance(typeof(ToSqlParameters<>).MakeGenericType(type));
			var expandStorage = typeof(SqlTableStorage<>).MakeGenericType(type);
			var tenancy = new FauxTenantProvider(_storageScope);
			var connection = new FauxConnectionStringProvider(_account);
			sqlTableStorage = Activator.CreateInstance(expandStorage, new object[] { tenancy, connection, expandMap, _retry, _logger });

			// Matching on the exact parameter list picks the IQueryOptions overload of the named
			// method, or null if there is none.
			return expandStorage.GetMethod(methodName, new[] { typeof(IQueryOptions) });
		}

		private bool IsEnumerableType(Type type)
		{
			// The lookup by name "IEnumerable" finds the non-generic
			// System.Collections.IEnumerable.
			return (type.GetInterface("IEnumerable") != null);
		}

		public bool HasCapability(StorageCapabilities toCheck)
		{
			// The flags are filled in on the first call while the field is still None; later calls
			// only test them.
			if (_capabilities == StorageCapabilities.None)
			{
				_capabilities |= StorageCapabilities.PartialUpdate;
				_capabilities |= StorageCapabilities.Projection;
				_capabilities |= StorageCapabilities.Expansion;
				_capabilities |= StorageCapabilities.PartitionByTenant;
				_capabilities |= StorageCapabilities.PartitionByEnvironment;
				_capabilities |= StorageCapabilities.DeleteByQuery;
			}
			return _capabilities.HasFlag(toCheck);
		}

		private string GetTableName(Type t)
		{
			// Defaults to the CLR type name, so a class Order with no SqlTable attribute maps to
			// table [Order].
			string retValue = t.Name;

			SqlTableAttribute attr = (SqlTableAttribute)Attribute.GetCustomAttribute(t, typeof(SqlTableAttribute));
			if (attr != null)
			{
				retValue = attr.TableName;
			}

			return retValue;
		}

		#endregion
	}
}
