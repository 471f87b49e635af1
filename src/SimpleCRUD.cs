/*
 * Builds and runs SQL for entity types from their reflected shape: the table from attributes or
 * the class name, the key from [Key] or Id, and the columns from public properties of simple type.
 * Conditions arrive either as finished SQL text with a parameter object or as an object that
 * BuildWhere turns into equality pairs. Both feed the statement builders, all of which end in
 * Command, which logs the text and wraps it with transaction, timeout, flags and token. Quoting
 * and the way InsertAsync reads back a new key depend on the static dialect, which DommelMapper
 * shares, so statements built before SetDialect use the earlier dialect.
 */
using System.Data;
using System.Reflection;
using Dapper;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace VelraTro.DataAccess.Dapper
{
    /// <summary>
    /// CRUD statements built from an entity type, with conditions given as SQL text (already
    /// starting with WHERE or ORDER BY, or empty) and a parameter object, or as an object whose
    /// properties are column = value pairs joined by AND. It also holds the naming rules and the
    /// dialect that DommelMapper shares. Every statement runs through the *WithProfiler wrappers.
    /// </summary>
    public static class SimpleCRUD
    {
        /// <summary>
        /// One value for the process, not for each connection; SQLite unless SetDialect changes it.
        /// </summary>
        private static Dialect _dialect = Dialect.SQLite;

        /// <summary>
        /// Chooses the database whose SQL is written, for the whole process.
        /// </summary>
        public static void SetDialect(Dialect dialect)
        {
            // Takes effect for statements built after this call, on every thread.
            _dialect = dialect;
        }

        public static IEnumerable<TResult> GetList<TEntity, TResult>(IDbConnection connection, string conditions, object parameters = null, int size = 0, string orderBy = "", IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            // The conditions text is used verbatim and must carry its own WHERE keyword. Size 0
            // adds no LIMIT. The offset -1 adds no OFFSET and no default ordering.
            return connection.QueryWithProfiler<TResult>(SelectCommand<TEntity>(conditions, Parameters(parameters), size, orderBy, -1, transaction, commandTimeout, logger, default));
        }

        public static IEnumerable<TResult> GetList<TEntity, TResult>(IDbConnection connection, object whereConditions, int size, string orderBy, IDbTransaction transaction, int? commandTimeout, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // BuildWhere is called without a prefix, so the parameter names are the property names
            // themselves.
            return connection.QueryWithProfiler<TResult>(SelectCommand<TEntity>(BuildWhere(whereConditions, parameters), parameters, size, orderBy, -1, transaction, commandTimeout, logger, default));
        }

        public static Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(IDbConnection connection, string conditions, object parameters = null, int size = 0, string orderBy = "", IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return connection.QueryWithProfilerAsync<TResult>(SelectCommand<TEntity>(conditions, Parameters(parameters), size, orderBy, -1, transaction, commandTimeout, logger, cancellationToken));
        }

        public static Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(IDbConnection connection, object whereConditions, int size, string orderBy, IDbTransaction transaction, int? commandTimeout, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return connection.QueryWithProfilerAsync<TResult>(SelectCommand<TEntity>(BuildWhere(whereConditions, parameters), parameters, size, orderBy, -1, transaction, commandTimeout, logger, cancellationToken));
        }

        public static IEnumerable<TResult> GetListPaged<TEntity, TResult>(IDbConnection connection, int pageNumber, int rowsPerPage, string conditions, string orderby, object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            // Page 2 of 10 rows skips 10 and reads 10, ordered by the key when orderby is empty.
            return connection.QueryWithProfiler<TResult>(SelectCommand<TEntity>(conditions, Parameters(parameters), rowsPerPage, orderby, (pageNumber - 1) * rowsPerPage, transaction, commandTimeout, logger, default));
        }

        public static IEnumerable<TResult> GetListPaged<TEntity, TResult>(IDbConnection connection, int pageNumber, int rowsPerPage, object whereConditions, string orderby, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            var parameters = new DynamicParameters();
            // Same paging as the text overload, with the condition built from the object's
            // properties.
            return connection.QueryWithProfiler<TResult>(SelectCommand<TEntity>(BuildWhere(whereConditions, parameters), parameters, rowsPerPage, orderby, (pageNumber - 1) * rowsPerPage, transaction, commandTimeout, logger, default));
        }

        public static Task<IEnumerable<TResult>> GetListPagedAsync<TEntity, TResult>(IDbConnection connection, int pageNumber, int rowsPerPage, string conditions, string orderby, object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return connection.QueryWithProfilerAsync<TResult>(SelectCommand<TEntity>(conditions, Parameters(parameters), rowsPerPage, orderby, (pageNumber - 1) * rowsPerPage, transaction, commandTimeout, logger, cancellationToken));
        }

        public static Task<IEnumerable<TResult>> GetListPagedAsync<TEntity, TResult>(IDbConnection connection, int pageNumber, int rowsPerPage, object whereConditions, string orderby, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            return connection.QueryWithProfilerAsync<TResult>(SelectCommand<TEntity>(BuildWhere(whereConditions, parameters), parameters, rowsPerPage, orderby, (pageNumber - 1) * rowsPerPage, transaction, commandTimeout, logger, cancellationToken));
        }

        public static TResult Get<TEntity, TResult>(IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            var parameters = new DynamicParameters();
            // Size 0, a null order and offset -1 add neither LIMIT nor ORDER BY. The first
            // matching row is returned, or default(TResult) when none matches.
            return connection.QueryFirstOrDefaultWithProfiler<TResult>(SelectCommand<TEntity>(KeyCondition(typeof(TEntity), id, parameters), parameters, 0, null, -1, transaction, commandTimeout, logger, default));
        }

        public static Task<TResult> GetAsync<TEntity, TResult>(IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            return connection.QueryFirstOrDefaultWithProfilerAsync<TResult>(SelectCommand<TEntity>(KeyCondition(typeof(TEntity), id, parameters), parameters, 0, null, -1, transaction, commandTimeout, logger, cancellationToken));
        }

        public static int RecordCount<T>(IDbConnection connection, string conditions = "", object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            // An empty conditions string counts every row of the table.
            return connection.ExecuteScalarWithProfiler<int>(CountCommand<T>(conditions, parameters, transaction, commandTimeout, logger, default));
        }

        public static int RecordCount<T>(IDbConnection connection, object whereConditions, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            var parameters = new DynamicParameters();
            // The filled DynamicParameters passes through the text overload, whose Parameters call
            // adds it as it is.
            return RecordCount<T>(connection, BuildWhere(whereConditions, parameters), parameters, transaction, commandTimeout, logger);
        }

        public static Task<int> RecordCountAsync<T>(IDbConnection connection, string conditions = "", object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return connection.ExecuteScalarWithProfilerAsync<int>(CountCommand<T>(conditions, parameters, transaction, commandTimeout, logger, cancellationToken));
        }

        public static Task<int> RecordCountAsync<T>(IDbConnection connection, object whereConditions, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            return RecordCountAsync<T>(connection, BuildWhere(whereConditions, parameters), parameters, transaction, commandTimeout, logger, cancellationToken);
        }

        public static bool Exists<T>(IDbConnection connection, string conditions = "", object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            // The EXISTS result comes back as a scalar that Dapper converts to bool.
            return connection.ExecuteScalarWithProfiler<bool>(ExistsCommand<T>(conditions, parameters, transaction, commandTimeout, logger, default));
        }

        public static bool Exists<T>(IDbConnection connection, object whereConditions, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            var parameters = new DynamicParameters();
            return Exists<T>(connection, BuildWhere(whereConditions, parameters), parameters, transaction, commandTimeout, logger);
        }

        public static Task<bool> ExistsAsync<T>(IDbConnection connection, string conditions = "", object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return connection.ExecuteScalarWithProfilerAsync<bool>(ExistsCommand<T>(conditions, parameters, transaction, commandTimeout, logger, cancellationToken));
        }

        public static Task<bool> ExistsAsync<T>(IDbConnection connection, object whereConditions, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            return ExistsAsync<T>(connection, BuildWhere(whereConditions, parameters), parameters, transaction, commandTimeout, logger, cancellationToken);
        }

        /// <summary>
        /// Inserts the entity. A numeric key is left to the database and its new value is
        /// returned; any other key is inserted as the entity holds it and returned.
        /// </summary>
        public static async Task<TKey> InsertAsync<TKey, T>(IDbConnection connection, T entity, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            // GetKey throws InvalidOperationException when the type has neither a [Key] property
            // nor an Id property.
            var key = GetKey(typeof(T));
            var keyType = Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType;
            // The TypeCode range SByte through Decimal covers every integer type together with
            // Single, Double and Decimal. A long key counts as generated; a Guid or string key
            // does not.
            var generated = Type.GetTypeCode(keyType) is >= TypeCode.SByte and <= TypeCode.Decimal;
            // A generated key is left out, so the database assigns it. Any other key is inserted
            // with the value the entity holds.
            var columns = GetColumns(typeof(T)).Where(p => !generated || p.Name != key.Name).Select(p => p.Name).ToList();
            // Names and placeholders come from the same list, so they line up. For Note this is
            // INSERT INTO "notes" ("Title", "IsDel", ...) VALUES (@Title, @IsDel, ...).
            var sql = $"INSERT INTO {GetTableName(typeof(T))} ({string.Join(", ", columns.Select(Quote))}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})";

            object id;
            if (!generated)
            {
                // The entity is the parameter object. The returned key is the one it already held.
                await connection.ExecuteWithProfilerAsync(Command(sql, entity, transaction, commandTimeout, logger, cancellationToken)).ConfigureAwait(false);
                id = key.GetValue(entity);
            }
            else if (_dialect == Dialect.MySQL)
            {
                await connection.ExecuteWithProfilerAsync(Command(sql, entity, transaction, commandTimeout, logger, cancellationToken)).ConfigureAwait(false);
                // LAST_INSERT_ID() is read in a second statement on the same connection, after the
                // INSERT.
                id = await connection.ExecuteScalarWithProfilerAsync<object>(Command("SELECT LAST_INSERT_ID()", null, transaction, commandTimeout, logger, cancellationToken)).ConfigureAwait(false);
            }
            else
            {
                // SQLite and PostgreSQL take RETURNING, so one statement inserts the row and
                // yields the new key as its scalar.
                id = await connection.ExecuteScalarWithProfilerAsync<object>(Command($"{sql} RETURNING {Quote(key.Name)}", entity, transaction, commandTimeout, logger, cancellationToken)).ConfigureAwait(false);
            }

            // SQLite gives back an Int64, which matches TKey long directly. Any other type goes
            // through the conversion below.
            if (id is TKey result)
                return result;
            // Convert.ChangeType cannot target Nullable<T>, so it converts to the underlying type,
            // and the boxed result then unboxes into TKey: an Int64 of 7 becomes int 7, and long?
            // 7 for TKey long?.
            var target = Nullable.GetUnderlyingType(typeof(TKey)) ?? typeof(TKey);
            return (TKey)Convert.ChangeType(id, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int Delete<T>(IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            var parameters = new DynamicParameters();
            // Returns the number of rows deleted, 0 when no row has that key.
            return connection.ExecuteWithProfiler(DeleteCommand<T>(KeyCondition(typeof(T), id, parameters), parameters, transaction, commandTimeout, logger, default));
        }

        public static Task<int> DeleteAsync<T>(IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            return connection.ExecuteWithProfilerAsync(DeleteCommand<T>(KeyCondition(typeof(T), id, parameters), parameters, transaction, commandTimeout, logger, cancellationToken));
        }

        public static int DeleteList<T>(IDbConnection connection, object whereConditions, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            var parameters = new DynamicParameters();
            // A null object, or one without properties, gives no WHERE and deletes every row.
            return connection.ExecuteWithProfiler(DeleteCommand<T>(BuildWhere(whereConditions, parameters), parameters, transaction, commandTimeout, logger, default));
        }

        public static Task<int> DeleteListAsync<T>(IDbConnection connection, object whereConditions, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            var parameters = new DynamicParameters();
            return connection.ExecuteWithProfilerAsync(DeleteCommand<T>(BuildWhere(whereConditions, parameters), parameters, transaction, commandTimeout, logger, cancellationToken));
        }

        public static Task<int> DeleteListAsync<T>(IDbConnection connection, string conditions, object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            // The text is used verbatim; an empty string deletes every row.
            return connection.ExecuteWithProfilerAsync(DeleteCommand<T>(conditions, Parameters(parameters), transaction, commandTimeout, logger, cancellationToken));
        }

        /// <summary>
        /// Runs the caller's SQL and hands back the open reader, which the caller disposes.
        /// </summary>
        public static IDataReader QueryDataSet(IDbConnection connection, string sql, object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null)
        {
            // Unlike the builders above, the parameter object goes to Dapper as given, without the
            // copy through Parameters.
            return connection.ExecuteReaderWithProfiler(Command(sql, parameters, transaction, commandTimeout, logger));
        }

        public static Task<IDataReader> QueryDataSetAsync(IDbConnection connection, string sql, object parameters = null, IDbTransaction transaction = null, int? commandTimeout = null, ILogger logger = null, CancellationToken cancellationToken = default)
        {
            return connection.ExecuteReaderWithProfilerAsync(Command(sql, parameters, transaction, commandTimeout, logger, cancellationToken));
        }

        #region Naming rules and statement parts shared with DommelMapper

        /// <summary>
        /// Quotes an identifier as the dialect does.
        /// </summary>
        internal static string Quote(string identifier)
        {
            // MySQL quotes with backticks, SQLite and PostgreSQL with double quotes: Title becomes
            // `Title` or "Title".
            return _dialect == Dialect.MySQL ? $"`{identifier}`" : $"\"{identifier}\"";
        }

        /// <summary>
        /// The quoted table name: TableAttribute, then the DataAnnotations [Table], then the
        /// class name.
        /// </summary>
        internal static string GetTableName(Type type)
        {
            // The attribute is searched on base classes too, so a subclass inherits its base's
            // table. An empty name falls through to the next rule.
            var name = type.GetCustomAttribute<TableAttribute>(true)?.Name;
            if (string.IsNullOrEmpty(name))
                name = type.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>(true)?.Name;
            // Note has [Table("notes")], so its table is "notes"; a class without either attribute
            // uses its own name.
            return Quote(string.IsNullOrEmpty(name) ? type.Name : name);
        }

        /// <summary>
        /// The property marked with the DataAnnotations [Key], else the property Id.
        /// </summary>
        internal static PropertyInfo GetKey(Type type)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // [Key] wins over Id, and Id matches in any case, such as ID or id. When several
            // properties qualify, the first one reflection returns is used.
            return properties.FirstOrDefault(p => p.IsDefined(typeof(System.ComponentModel.DataAnnotations.KeyAttribute), true))
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"{type.Name} has neither a [Key] property nor an Id property.");
        }

        /// <summary>
        /// The columns: the public properties of simple type.
        /// </summary>
        internal static IEnumerable<PropertyInfo> GetColumns(Type type)
        {
            // Navigation and collection properties are skipped. A readable property without a
            // setter still counts, so inserts and updates write it.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.PropertyType.IsSimpleType());
        }

        /// <summary>
        /// Turns an object's properties into "WHERE column = @value AND ...", adding the values
        /// to the parameters; empty for null or an object without properties.
        /// </summary>
        internal static string BuildWhere(object whereConditions, DynamicParameters parameters, string prefix = "")
        {
            // A null object gives an empty dictionary, and so no WHERE.
            var pairs = new RouteValueDictionary(whereConditions);
            foreach (var pair in pairs)
            {
                // A null value is bound as a parameter, so column = NULL matches no row; only
                // DommelMapper's predicates produce IS NULL.
                parameters.Add(prefix + pair.Key, pair.Value);
            }
            // new { Title = "x", IsDel = false } gives WHERE "Title" = @Title AND "IsDel" =
            // @IsDel. With the prefix w_ the placeholders become @w_Title and @w_IsDel.
            return pairs.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", pairs.Select(p => $"{Quote(p.Key)} = @{prefix}{p.Key}"));
        }

        /// <summary>
        /// "WHERE key = @key" for the entity type, adding the id to the parameters.
        /// </summary>
        internal static string KeyCondition(Type type, object id, DynamicParameters parameters)
        {
            var key = GetKey(type).Name;
            // The parameter takes the key's own name: Note with id 5 gives WHERE "Id" = @Id, with
            // Id set to 5.
            parameters.Add(key, id);
            return $"WHERE {Quote(key)} = @{key}";
        }

        /// <summary>
        /// Selects the entity's columns. A size above 0 limits the rows; an offset of 0 or more
        /// makes it a page, ordered by the key when no order is given.
        /// </summary>
        internal static CommandDefinition SelectCommand<TEntity>(string conditions, DynamicParameters parameters, int size, string orderBy, int offset, IDbTransaction transaction, int? commandTimeout, ILogger logger, CancellationToken cancellationToken, bool buffered = true)
        {
            var type = typeof(TEntity);
            // TrimEnd drops the trailing space left by empty conditions.
            var sql = $"SELECT {string.Join(", ", GetColumns(type).Select(p => Quote(p.Name)))} FROM {GetTableName(type)} {conditions}".TrimEnd();
            // A page, meaning an offset of 0 or more, is ordered by the key when no order is
            // given, so consecutive pages follow one order.
            if (string.IsNullOrWhiteSpace(orderBy) && offset >= 0)
                orderBy = Quote(GetKey(type).Name);
            if (!string.IsNullOrWhiteSpace(orderBy))
                sql += $" ORDER BY {orderBy}";
            // A size of 0 or below adds no LIMIT.
            if (size > 0)
            {
                sql += " LIMIT @RowLimit";
                parameters.Add("RowLimit", size);
            }
            if (offset >= 0)
            {
                // Size 10 with offset 20 ends in ORDER BY "Id" LIMIT @RowLimit OFFSET @RowOffset,
                // bound to 10 and 20.
                sql += " OFFSET @RowOffset";
                parameters.Add("RowOffset", offset);
            }
            // buffered passes through to the command flags and decides whether the rows are read
            // in full before they are returned.
            return Command(sql, parameters, transaction, commandTimeout, logger, cancellationToken, buffered);
        }

        private static CommandDefinition CountCommand<T>(string conditions, object parameters, IDbTransaction transaction, int? commandTimeout, ILogger logger, CancellationToken cancellationToken)
        {
            // Parameters copies the caller's object, so an empty set reaches Command and is sent
            // as none.
            return Command($"SELECT COUNT(*) FROM {GetTableName(typeof(T))} {conditions}", Parameters(parameters), transaction, commandTimeout, logger, cancellationToken);
        }

        private static CommandDefinition ExistsCommand<T>(string conditions, object parameters, IDbTransaction transaction, int? commandTimeout, ILogger logger, CancellationToken cancellationToken)
        {
            // The inner SELECT 1 takes the same conditions text, and the outer EXISTS yields one
            // true or false value.
            return Command($"SELECT EXISTS(SELECT 1 FROM {GetTableName(typeof(T))} {conditions})", Parameters(parameters), transaction, commandTimeout, logger, cancellationToken);
        }

        internal static CommandDefinition DeleteCommand<T>(string conditions, DynamicParameters parameters, IDbTransaction transaction, int? commandTimeout, ILogger logger, CancellationToken cancellationToken)
        {
            // With empty conditions the statement deletes every row of the table.
            return Command($"DELETE FROM {GetTableName(typeof(T))} {conditions}".TrimEnd(), parameters, transaction, commandTimeout, logger, cancellationToken);
        }

        /// <summary>
        /// Copies a caller's parameter object into named parameters, so that the console log
        /// lists each of them.
        /// </summary>
        internal static DynamicParameters Parameters(object parameters)
        {
            var result = new DynamicParameters();
            if (parameters != null)
            {
                // DynamicParameters and key and value sequences, which include string-keyed
                // dictionaries, are added as they are. Any other object goes through
                // RouteValueDictionary, so each of its properties becomes a named entry.
                result.AddDynamicParams(parameters is DynamicParameters or IEnumerable<KeyValuePair<string, object>> ? parameters : new RouteValueDictionary(parameters));
            }
            return result;
        }

        /// <summary>
        /// Logs the statement at Debug and wraps it with the token that cancels it.
        /// </summary>
        internal static CommandDefinition Command(string sql, object parameters, IDbTransaction transaction, int? commandTimeout, ILogger logger, CancellationToken cancellationToken = default, bool buffered = true)
        {
            // Only the SQL text is logged, at Debug, so a logger whose minimum level is higher
            // shows nothing.
            logger?.LogDebug("SQL: {Sql}", sql);
            // An empty parameter set is passed as none, so the console entry has no parameter block.
            if (parameters is DynamicParameters dynamicParameters && !dynamicParameters.ParameterNames.Any())
                parameters = null;
            // Without Buffered, Dapper yields rows as the caller enumerates them instead of
            // reading them all first. The command type is left null, so Dapper's default applies.
            return new CommandDefinition(sql, parameters, transaction, commandTimeout, null, buffered ? CommandFlags.Buffered : CommandFlags.None, cancellationToken);
        }

        #endregion
    }
}
