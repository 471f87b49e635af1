/*
 * Wraps one lazily created database connection and at most one open transaction per instance
 * behind synchronous and asynchronous query, count, exists, insert, update, delete and paging
 * methods. The SQL work itself is handed to SimpleCRUD, DommelMapper and Dapper wrapper calls. The
 * query and write methods first run BeginTransaction or BeginTransactionAsync, directly or through
 * a method they call. That step opens the connection and, when Context.UseTransaction is set,
 * starts a transaction that later calls on the instance reuse and that is also handed to a CAP
 * transaction when one is registered. The transaction ends through Commit, RollBack or disposal,
 * with IsRollback and Context.Exception choosing between commit and rollback. Most async methods
 * hold Context.DbLock while their commands run and take a cancellation token that falls back to
 * the current request's abort token.
 */
using Dapper;
using VelraTro.DataAccess;
using VelraTro.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using NotRollBackException = System.NotRollBackException;

namespace VelraTro.DataAccess.Dapper
{
    public abstract partial class BaseDBHelper : IDapperHelper
    {
        /// <summary>
        /// Receives the SQL text of failed statements, the transaction start, commit and rollback
        /// messages, and timing entries for steps that take more than 10 ms.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Used once in the constructor for the IHttpContextAccessor, and again each time a new
        /// database transaction starts, to look up the CAP transaction.
        /// </summary>
        private readonly IServiceProvider _provider;
        /// <summary>
        /// Null when no IHttpContextAccessor is registered, because GetService returns null for
        /// unregistered services; GetCancellationToken then falls back to no token at all.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// The one transaction shared by every call on this instance. It is null until the first
        /// statement runs with Context.UseTransaction on, and it is cleared again by Commit,
        /// CommitAsync and disposal.
        /// </summary>
        private IDbTransaction _transaction;
        /// <summary>
        /// Assigned only when a transaction starts. When the provider returns a CAP transaction,
        /// commit and rollback go through it instead of through _transaction directly.
        /// </summary>
        private DotNetCore.CAP.ICapTransaction _capTransaction;
        /// <summary>
        /// Backing field for Connection. It stays null until Connection is first read, so an
        /// instance that never touches the database never creates a connection.
        /// </summary>
        private IDbConnection _connection;

        /// <summary>
        /// Called at most once per instance, from the Connection getter, because the result is
        /// stored in _connection; subclasses return their provider's connection here.
        /// </summary>
        protected abstract IDbConnection CreateConnection();
		/// <summary>
		/// Set by RollBack and RollBackAsync before they attempt the rollback. Once true, Commit,
		/// CommitAsync and disposal do not commit, and nothing in this class sets it back to false
		/// after construction.
		/// </summary>
		protected bool IsRollback { get; set; }
		/// <summary>
		/// Per-unit-of-work state shared with callers: UseTransaction switches transactions on,
		/// Exception decides commit versus rollback, and DbLock serializes the async commands.
		/// </summary>
		protected IDataAccessContext Context { get; private set; }

		/// <summary>
		/// Creates the connection on first read but does not open it; Open and OpenAsync do that,
		/// and the data methods reach them through BeginTransaction and BeginTransactionAsync.
		/// </summary>
		public IDbConnection Connection => _connection ?? (_connection = CreateConnection());

        /// <summary>
        /// Registers the helper on the context and picks the SQL dialect; no connection is created
        /// or opened here.
        /// </summary>
        public BaseDBHelper(ILogger<BaseDBHelper> logger, IDataAccessContext context, Dialect dialect, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _provider = serviceProvider;
            // Resolved once, but GetCancellationToken reads HttpContext from it on each async
            // call, so the token it yields belongs to the request that is current at that moment.
            _httpContextAccessor = _provider.GetService<IHttpContextAccessor>();

            Context = context;
            // Gives the context a back reference, so code that only holds the context reaches this
            // same connection and transaction.
            context.DB = this;

            // Starts in the not-rolled-back state, so the first Commit or disposal is allowed to
            // commit.
            IsRollback = false;
            // Called through the SimpleCRUD type rather than through this instance, so the dialect
            // is applied whenever a helper is constructed.
            SimpleCRUD.SetDialect(dialect);
        }

        public string GetTableName<T>()
        {
            // Reads Connection, which creates the connection if needed, but neither opens it nor
            // starts a transaction.
            return DommelMapper.GetTable(Connection, typeof(T));
        }

        public IEnumerable<TResult> GetList<TEntity, TResult>(string conditions = "", object parameters = null)
        {
            conditions = GetFilter(conditions);
            BeginTransaction();
            return SimpleCRUD.GetList<TEntity, TResult>(Connection, conditions, parameters, transaction: _transaction, logger: _logger);
        }

        /// <summary>
        /// whereConditions is handed to SimpleCRUD as an object, so GetFilter does not apply; size
        /// 0 and an empty orderBy go with it, the same values the async object overload passes.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(object whereConditions, int? commandTimeout = null)
        {
            BeginTransaction();
            return SimpleCRUD.GetList<TEntity, TResult>(Connection, whereConditions, 0, string.Empty, _transaction, commandTimeout, _logger);
        }

        /// <summary>
        /// Sized and ordered form of the raw-condition overload: the text is prefixed by GetFilter,
        /// then size and orderBy go to SimpleCRUD together with the open transaction.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = null)
        {
            conditions = GetFilter(conditions);
            BeginTransaction();
            return SimpleCRUD.GetList<TEntity, TResult>(Connection, conditions, parameters, size, orderBy, _transaction, logger: _logger);
        }

        /// <summary>
        /// Sized and ordered form of the object overload; no GetFilter step, since the conditions
        /// are not a string.
        /// </summary>
        public IEnumerable<TResult> GetList<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null)
        {
            BeginTransaction();
            return SimpleCRUD.GetList<TEntity, TResult>(Connection, whereConditions, size, orderBy, _transaction, commandTimeout, _logger);
        }

        public IEnumerable<TResult> GetList<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "")
        {
            // Passes size 0 to the sized predicate overload, so both predicate forms end in the
            // same DommelMapper call.
            return GetList<TEntity, TResult>(0, predicate, orderby);
        }

        public IEnumerable<TResult> GetList<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "")
        {
            // The transaction must exist before the select, because _transaction is read as the
            // call's argument; without BeginTransaction it would still be null on the first call.
            BeginTransaction();
            return DommelMapper.Select<TEntity, TResult>(Connection, size, predicate, orderby, true, _transaction, _logger);
        }

        public PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, string conditions, string orderby, object paramters = null)
        {
            // Conditions are prefixed once here. Count calls GetFilter again, which leaves a
            // string already starting with WHERE unchanged, so the count and the page use the same
            // clause.
            conditions = GetFilter(conditions);

            // The count runs first and also opens the connection and starts the transaction, which
            // is why no BeginTransaction call is needed before the page query reads _transaction.
            var total = Count<TEntity>(conditions, paramters);
            // When nothing matches, the page query is skipped and an empty page with total 0 is
            // returned, so an empty result costs one round trip.
            if (total > 0)
            {
                var list = SimpleCRUD.GetListPaged<TEntity, TResult>(Connection, pageIndex, pageSize, conditions, orderby, paramters, _transaction, logger: _logger);
                return new PagedList<TResult>(list, total, pageSize, pageIndex);
            }
            return new PagedList<TResult>(Array.Empty<TResult>(), total, pageSize, pageIndex);
        }

        public PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, object whereConditions, string orderby)
        {
            IEnumerable<TResult> list = Array.Empty<TResult>();

            // Same count-then-page order as the string overload. Count<TEntity>(whereConditions)
            // starts the transaction the page query then uses.
            var total = Count<TEntity>(whereConditions);
            if (total > 0)
            {
                list = SimpleCRUD.GetListPaged<TEntity, TResult>(Connection, pageIndex, pageSize, whereConditions, orderby, transaction: _transaction, logger: _logger);
            }
            return new PagedList<TResult>(list, total, pageSize, pageIndex);
        }

        public PagedList<TResult> GetPaged<TEntity, TResult>(int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby)
        {
            IEnumerable<TResult> list = Array.Empty<TResult>();

            // Resolves to the expression overload of Count, so the total and the page are built
            // from the same predicate and the count has already started the transaction.
            var total = Count(predicate);
            if (total > 0)
            {
                list = DommelMapper.Select<TEntity, TResult>(Connection, pageIndex, pageSize, predicate, orderby, true, _transaction, _logger);
            }
            return new PagedList<TResult>(list, total, pageSize, pageIndex);
        }

        /// <summary>
        /// Runs a statement in the shared transaction, when one is open, and returns the affected
        /// row count reported by the Execute wrapper.
        /// </summary>
        public int Execute(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            BeginTransaction();

            try
            {
                return Connection.ExecuteWithProfiler(sql, param, _transaction, commandTimeout, commandType);
            }
            catch (Exception)
            {
                // Only the SQL text is logged, not the parameter values; the bare throw passes the
                // caught exception on with its stack trace intact.
                _logger.LogError($"Sql：{sql}");
                throw;
            }
        }

        /// <summary>
        /// buffered defaults to false here and is handed to the query wrapper; in Dapper that means
        /// rows are read as the caller enumerates, so the connection stays busy until enumeration
        /// ends.
        /// </summary>
        public IEnumerable<T> Query<T>(string sql, object param = null, bool buffered = false, int? commandTimeout = null, CommandType? commandType = null)
        {
            BeginTransaction();

            try
            {
                return Connection.QueryWithProfiler<T>(sql, param, _transaction, buffered, commandTimeout, commandType);
            }
            catch (Exception)
            {
                _logger.LogError($"Sql：{sql}");
                throw;
            }
        }

        public IDataReader QueryDataSet(string strSql, object whereConditions = null)
        {
            BeginTransaction();
            // Returns the reader unread; its rows come from Connection inside the shared
            // transaction as the caller reads them.
            return SimpleCRUD.QueryDataSet(Connection, strSql, whereConditions, _transaction, logger: _logger);
        }

        /// <summary>
        /// updateParameters supplies the values to set and whereConditions selects the rows;
        /// DommelMapper's bool result is returned as is.
        /// </summary>
        public bool Update<T>(object updateParameters, object whereConditions)
        {
            BeginTransaction();
            return DommelMapper.Update<T>(Connection, updateParameters, whereConditions, _transaction, _logger);
        }

        /// <summary>
        /// Same partial update with an expression filter instead of a condition object.
        /// </summary>
        public bool Update<T>(object updateParameters, Expression<Func<T, bool>> predicate)
        {
            BeginTransaction();
            return DommelMapper.Update<T>(Connection, updateParameters, predicate, _transaction, _logger);
        }

        public bool Delete<T>(T entity)
        {
            // Rejects null before any connection work, so a null entity never opens the connection
            // or starts a transaction.
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            BeginTransaction();
            return DommelMapper.Delete<T>(Connection, entity, _transaction, _logger);
        }

        public bool Delete<T>(object id)
        {
            // The runtime type of id is read below, so id must not be null.
            BeginTransaction();
            // Picks the statement by id's runtime type: when IsSimpleType is true the value is a
            // primary key for SimpleCRUD.Delete, otherwise the object is a condition set for
            // DeleteList. Either count becomes a bool, so 3 deleted rows give true and 0 give
            // false.
            return id.GetType().IsSimpleType()
                ? SimpleCRUD.Delete<T>(Connection, id, transaction: _transaction) > 0
                : SimpleCRUD.DeleteList<T>(Connection, id, _transaction, logger: _logger) > 0;
        }

        public bool Delete<T>(Expression<Func<T, bool>> predicate)
        {
            BeginTransaction();
            // Deletes every row the predicate matches; true only when the returned count is above
            // zero.
            return DommelMapper.DeleteMultiple<T>(Connection, predicate, _transaction, _logger) > 0;
        }

        public bool LogicDelete<T>(object id, object userId = null)
        {
            // Loads by id with both type arguments set to T, so the loaded value is the entity
            // itself, read inside the shared transaction, and that value with userId goes to
            // LogicDelete.
            return LogicDelete(Get<object, T, T>(id), userId);
        }

        /// <summary>
        /// TKey only types the id argument; the id goes to SimpleCRUD.Get as the key of TEntity,
        /// and the row is mapped to TResult.
        /// </summary>
        public TResult Get<TKey, TEntity, TResult>(TKey id)
        {
            BeginTransaction();
            return SimpleCRUD.Get<TEntity, TResult>(Connection, id, _transaction, logger: _logger);
        }

        public TResult Get<TEntity, TResult>(object whereConditions, string orderBy, int? commandTimeout = null)
        {
            // Reuses the sized GetList with size 1, so the row returned is the first under
            // orderBy; an empty list yields default through FirstOrDefault.
            var list = GetList<TEntity, TResult>(1, orderBy, whereConditions, commandTimeout);
            if (list == null)
                return default;

            return list.FirstOrDefault();
        }

        /// <summary>
        /// Maps the first row of arbitrary SQL to T through the QueryFirstOrDefault wrapper, which
        /// yields T's default when no row comes back.
        /// </summary>
        public T Get<T>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            BeginTransaction();

            try
            {
                return Connection.QueryFirstOrDefaultWithProfiler<T>(sql, param, _transaction, commandTimeout, commandType);
            }
            catch (Exception)
            {
                // Logs the SQL text and rethrows the caught exception unchanged, like Execute and
                // Query.
                _logger.LogError($"Sql：{sql}");
                throw;
            }
        }

        public TResult Get<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "")
        {
            BeginTransaction();
            // The transaction is started before the call, so the first row under orderby is read
            // inside it.
            return DommelMapper.FirstOrDefault<TEntity, TResult>(Connection, predicate, orderby, _transaction, _logger);
        }

        public int Count<T>(string conditions, object parameters = null)
        {
            // Null or whitespace conditions pass GetFilter unchanged; anything else gains a WHERE
            // prefix unless it begins with WHERE or ORDER BY.
            conditions = GetFilter(conditions);
            BeginTransaction();
            return SimpleCRUD.RecordCount<T>(Connection, conditions, parameters, _transaction, logger: _logger);
        }

        public int Count<T>(object whereConditions)
        {
            BeginTransaction();
            // whereConditions is passed as an object, so no GetFilter step.
            return SimpleCRUD.RecordCount<T>(Connection, whereConditions, transaction: _transaction, logger: _logger);
        }
        
        public int Count<T>(Expression<Func<T, bool>> predicate)
        {
            BeginTransaction();
            // Counts through DommelMapper from the predicate; GetPaged calls this overload for its
            // total.
            return DommelMapper.Count<T>(Connection, predicate, _transaction, _logger);
        }

        public bool Exists<T>(string conditions, object parameters = null)
        {
            // Same GetFilter prefixing as Count, so Exists and Count read one condition string the
            // same way.
            conditions = GetFilter(conditions);
            BeginTransaction();
            return SimpleCRUD.Exists<T>(Connection, conditions, parameters, _transaction, logger: _logger);
        }

        public bool Exists<T>(object whereConditions)
        {
            BeginTransaction();
            // Object form of Exists; the result comes from SimpleCRUD inside the shared
            // transaction.
            return SimpleCRUD.Exists<T>(Connection, whereConditions, transaction: _transaction, logger: _logger);
        }

        public bool Exists<T>(Expression<Func<T, bool>> predicate)
        {
            BeginTransaction();
            // Predicate form of Exists, answered by DommelMapper.
            return DommelMapper.Exists<T>(Connection, predicate, _transaction, _logger);
        }

        /// <summary>
        /// The GridReader is returned to the caller, whose reads of its result sets take place on
        /// Connection after this method has returned.
        /// </summary>
        public SqlMapper.GridReader QueryMultiple(string sql, object param = null, bool buffered = false, int? commandTimeout = null, CommandType? commandType = null)
        {
            BeginTransaction();

            try
            {
                return Connection.QueryMultipleWithProfiler(sql, param, _transaction, commandTimeout, commandType);
            }
            catch (Exception)
            {
                _logger.LogError($"Sql：{sql}");
                throw;
            }
        }

        /// <summary>
        /// Called at the start of the synchronous data methods. Repeat calls reuse the open
        /// connection and any existing transaction, so it can run before each statement. It takes
        /// no DbLock, unlike the async form.
        /// </summary>
        public virtual void BeginTransaction()
        {
            // The connection is opened even when transactions are off, because the commands that
            // follow need an open connection either way.
            Open();

            // With UseTransaction off, _transaction stays null and the commands run without a
            // transaction.
            if (!Context.UseTransaction)
                return;

            // Open has already created the connection through the Connection getter, so
            // _connection is set here and the test comes down to whether a transaction is already
            // open; a second call reuses it.
            if (_connection == null || _transaction == null)
            {
                var watch = new Stopwatch();
                watch.Start();

                // The parameterless BeginTransaction uses the provider's default isolation level.
                _transaction = Connection.BeginTransaction();
                _logger.LogWarning("[Database Transaction] Starting a new transaction.");

                // Looked up each time a transaction starts and given the new database transaction,
                // so CAP's commit and rollback act on the same database work.
                _capTransaction = _provider.GetService<DotNetCore.CAP.CapTransactionBase>();
                if (_capTransaction != null)
                {
                    _capTransaction.DbTransaction = _transaction;
                }

                watch.Stop();
                // A timing entry is logged only above 10 ms; faster starts leave no timing entry.
                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"开启数据库事务，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
        }

        public void Open()
        {
            // An already open connection returns at once, so Open can run before each statement
            // without reopening.
            if (Connection.State == ConnectionState.Open)
                return;

            var watch = new Stopwatch();
            watch.Start();
            // Opens synchronously on the calling thread; OpenAsync is the non-blocking
            // counterpart.
            Connection.Open();
            watch.Stop();

            if (watch.ElapsedMilliseconds > 10)
            {
                _logger.LogInformation($"数据库连接已打开，耗时：{watch.ElapsedMilliseconds}毫秒");
            }
        }

        /// <summary>
        /// Exposes the shared transaction typed as object, or null when none is open.
        /// </summary>
        public object Transaction => _transaction;

        /// <summary>
        /// True from the first statement run with UseTransaction on until Commit or disposal,
        /// which both clear the field.
        /// </summary>
        public bool IsOpenedTransaction => _transaction != null;

        /// <summary>
        /// Commits the shared transaction before disposal and then runs action. It returns without
        /// committing, and without running action, when a rollback already happened, no transaction
        /// was started, or Context.Exception holds anything other than a NotRollBackException.
        /// </summary>
        public virtual void Commit(Action action = null)
        {
            try
            {
                if (IsRollback || _transaction == null)
                    return;

                // Example: with an InvalidOperationException in Context.Exception the commit is
                // skipped and disposal later rolls back; a NotRollBackException lets the commit go
                // ahead.
                if (Context.Exception != null && Context.Exception is not NotRollBackException)
                    return;

                var watch = new Stopwatch();
                watch.Start();

                // When CAP is present, the commit goes through it, and it was given _transaction
                // when the transaction started; the direct commit below runs only without CAP.
                if (_capTransaction != null)
                {
                    _capTransaction.Commit();
                    _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                }
                else if (_transaction != null)
                {
                    _transaction.Commit();
                    _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                }
                // Disposed and cleared so IsOpenedTransaction turns false and the next data call
                // starts a fresh transaction through BeginTransaction.
                _transaction.Dispose();
                _transaction = null;

                // The callback runs only after the commit succeeded. Any exception in the commit,
                // or in the callback itself, is logged below and rethrown to the caller.
                action?.Invoke(); // 执行回调函数

                watch.Stop();
                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"提交数据库事务，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Rolls back at most once per instance. Errors are logged and not rethrown, so a failed
        /// rollback does not replace an exception the caller is already handling, for example when
        /// RollBack runs inside a catch block or from Dispose.
        /// </summary>
        public virtual void RollBack()
        {
            try
            {
                if (IsRollback)
                    return;

                var watch = new Stopwatch();
                watch.Start();

                // Set before the attempt, so even a failed rollback stops later Commit and
                // disposal from committing.
                IsRollback = true;
                // With no transaction open the flag is still set, so a transaction started later
                // by another data call is never committed by Commit or Dispose; Dispose only
                // disposes it.
                if (_transaction != null)
                {
                    if (_capTransaction != null)
                    {
                        _capTransaction.Rollback();
                        _logger.LogError("[Database Transaction] Transaction rolled back due to an error.");
                    }
                    else if (_transaction != null)
                    {
                        // The transaction object is left in _transaction; disposal releases it
                        // later.
                        _transaction.Rollback();
                        _logger.LogError("[Database Transaction] Transaction rolled back due to an error.");
                    }
                }

                watch.Stop();
                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"回滚数据库事务，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }
        }

        public bool IsDisposed { get; protected set; }

        /// <summary>
        /// Without a prior rollback, an open transaction is committed when Context.Exception is
        /// null or a NotRollBackException and rolled back otherwise; after that the transaction and
        /// the connection are released.
        /// </summary>
        public virtual void Dispose()
        {
            var watch = new Stopwatch();
            watch.Start();

            try
            {
                try
                {
                    if (IsRollback == false && _transaction != null)
                    {
                        if (Context.Exception == null || Context.Exception is NotRollBackException)
                        {
                            if (_capTransaction != null)
                            {
                                _capTransaction.Commit();
                                _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                            }
                            else if (_transaction != null)
                            {
                                _transaction.Commit();
                                _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                            }
                        }
                        else
                        {
                            // RollBack logs and swallows its own errors, so disposal goes on to
                            // the release steps below even when the rollback fails.
                            RollBack();
                        }
                    }
                }
                finally
                {
                    // The transaction is disposed before the connection is closed, and the field is
                    // cleared so a second Dispose does not touch it again.
                    // Both happen even when the commit above threw.
                    if (_transaction != null)
                    {
                        _transaction.Dispose();
                        _transaction = null;
                    }

                    if (_connection != null)
                    {
                        if (_connection.State != ConnectionState.Closed)
                        {
                            _connection.Close();
                        }
                        _connection.Dispose();
                    }
                }

                // Set only when every step succeeded. If any step throws, the error is logged and
                // rethrown, and IsDisposed stays false.
                IsDisposed = true;
            }
            catch (Exception ex)
            {
                // Errors from the commit or the release steps are logged with their message and
                // rethrown; the timing entry below is still written.
                _logger.LogError(ex, ex.Message);
                throw;
            }
            finally
            {
                watch.Stop();

                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"释放数据库连接，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
        }

        /// <summary>
        /// Turns a raw condition into a clause SimpleCRUD can append. Null, empty or whitespace
        /// input is returned as is, without trimming; anything else is trimmed and gets a WHERE
        /// prefix unless it already begins with WHERE or ORDER BY in any letter case.
        /// </summary>
        protected string GetFilter(string conditions)
        {
            if (!string.IsNullOrWhiteSpace(conditions))
            {
                conditions = conditions.Trim();
                // Example: "  Age > @a " becomes "WHERE Age > @a", "where Age > @a" stays as it
                // is, and "ORDER BY Name" stays as it is, so a sort-only string is not turned into
                // a WHERE clause.
                if (!(conditions.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase) || conditions.StartsWith("ORDER BY", StringComparison.OrdinalIgnoreCase)))
                {
                    conditions = $"WHERE {conditions}";
                }
            }

            return conditions;
        }

        #region Async Methods with Locking

        /// <summary>
        /// 获取数据记录数（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="conditions">查询条件</param>
        /// <param name="parameters">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>记录数</returns>
        public async Task<int> CountAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default)
        {
            // Conditions are prefixed and the token resolved before any waiting, so the caller's
            // token, or else the request's abort token, governs both the transaction start and the
            // lock wait.
            conditions = GetFilter(conditions);
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // Context.DbLock is shared by every async call on this context, because one connection
            // and one transaction serve all of them and their commands must not overlap. The lock
            // is taken after BeginTransactionAsync, which takes and releases it itself around
            // opening and starting the transaction.
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SimpleCRUD.RecordCountAsync<T>(Connection, conditions, parameters, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据记录数（异步版本）
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <param name="whereConditions">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>记录数</returns>
        public async Task<int> CountAsync(string strSql, object whereConditions = null, CancellationToken cancellationToken = default)
        {
            // count starts at 0 and only a successful parse overwrites it, so a null scalar or a
            // value that is not an integer returns 0. Example: a scalar 42 gives "42" and then 42,
            // while 3.5 fails TryParse and leaves 0.
            int count = 0;
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The CommandDefinition carries the shared transaction and the resolved token; its
                // null timeout and command type leave those to the defaults.
                var command = new CommandDefinition(strSql, whereConditions, _transaction, null, null, CommandFlags.Buffered, cancellationToken);
                var result = await Connection.ExecuteScalarWithProfilerAsync(command).ConfigureAwait(false);

                if (result != null)
                {
                    _ = int.TryParse(result.ToString().Trim(), out count);
                }
            }
            catch (Exception)
            {
                // Logs the SQL text and rethrows the caught exception unchanged; the finally still
                // releases DbLock.
                _logger.LogError($"Sql：{strSql}");
                throw;
            }
            finally
            {
                Context.DbLock.Release();
            }
            return count;
        }

        /// <summary>
        /// 获取数据记录数（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>记录数</returns>
        public async Task<int> CountAsync<T>(object whereConditions, CancellationToken cancellationToken = default)
        {
            // Same order as the string overload: token, transaction start under DbLock, then a
            // second DbLock hold for the count itself.
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                return await SimpleCRUD.RecordCountAsync<T>(Connection, whereConditions, transaction: _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据记录数（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="predicate">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>记录数</returns>
        public async Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            // Predicate form of the async count; GetPagedAsync uses this overload for the
            // predicate total.
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                return await DommelMapper.CountAsync<T>(Connection, predicate, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 执行SQL语句（异步版本）
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="param">参数</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="commandType">命令类型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>受影响的行数</returns>
        public async Task<int> ExecuteAsync(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            // Unlike QueryAsync, failures here are logged with the SQL and rethrown unchanged, so
            // callers see the provider's own exception type.
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                return await Connection.ExecuteWithProfilerAsync(sql, param, _transaction, commandTimeout, commandType, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                _logger.LogError($"SQL执行失败：{sql}");
                throw;
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 插入实体（异步版本）
        /// </summary>
        /// <typeparam name="TKey">主键类型</typeparam>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entity">实体对象</param>
        /// <param name="cby">创建者信息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>插入后的实体对象</returns>
        public async Task<TKey> InsertAsync<TKey, T>(T entity, object cby = null, CancellationToken cancellationToken = default) where T : IDataEntity
        {
            // Rejects null before touching the entity or the connection.
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            cancellationToken = GetCancellationToken(cancellationToken);

            entity.Clear();
            // Built from the entity's public properties; its keys are used only to test which
            // audit fields the entity has.
            var rvd = new Microsoft.AspNetCore.Routing.RouteValueDictionary(entity);
            // Audit fields are set in memory before the lock is taken. With cby null, Cby,
            // CreateBy, Mby and ModifyBy are left as they are, while the four time fields, when
            // present, still get DateTime.Now.
            SetAuditFields(rvd, entity, cby);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Returns the key SimpleCRUD reports for the new row, typed as TKey.
                return await SimpleCRUD.InsertAsync<TKey, T>(Connection, entity, transaction: _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 批量插入实体（异步版本）
        /// </summary>
        /// <typeparam name="TKey">主键类型</typeparam>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entities">实体对象数组</param>
        /// <param name="cby">创建者信息</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task InsertAsync<TKey, T>(T[] entities, object cby = null, CancellationToken cancellationToken = default) where T : IDataEntity
        {
            // An empty array is rejected with ArgumentNullException just like null, before any
            // connection work.
            if (entities == null || entities.Length == 0)
                throw new ArgumentNullException(nameof(entities));

            cancellationToken = GetCancellationToken(cancellationToken);

            // Created from the first non-null element and reused, so the property names checked
            // for audit fields come from that element for the whole batch.
            Microsoft.AspNetCore.Routing.RouteValueDictionary rvd = null;

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // DbLock is held for the whole loop, so no other async command on this context runs
            // between the inserts; each element is still its own insert, in the shared transaction
            // when one is open.
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                foreach (var entity in entities)
                {
                    // Null elements are skipped without error, so an array {a, null, b} inserts
                    // two rows.
                    if (entity is null)
                        continue;

                    entity.Clear();
                    if (rvd == null)
                    {
                        rvd = new Microsoft.AspNetCore.Routing.RouteValueDictionary(entity);
                    }
                    SetAuditFields(rvd, entity, cby);
                    // Rows are inserted one after another; if one insert throws, the rows before
                    // it stay in the shared transaction and the rest are not attempted.
                    await SimpleCRUD.InsertAsync<TKey, T>(Connection, entity, transaction: _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 逻辑删除实体（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entity">实体对象</param>
        /// <param name="userId">用户ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>删除结果</returns>
        public async Task<bool> LogicDeleteAsync<T>(T entity, object userId = null, CancellationToken cancellationToken = default)
        {
            // Rejects null before any field is set or any connection work starts.
            if (entity is null)
                throw new ArgumentNullException(nameof(entity));

            cancellationToken = GetCancellationToken(cancellationToken);

            var rvd = new Microsoft.AspNetCore.Routing.RouteValueDictionary(entity);
            // Sets the delete flag to true and the delete time to DateTime.Now under whichever
            // names the entity has; the user fields change only when userId is not null.
            SetDeleteFields(rvd, entity, userId);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // The soft delete is written as an update of the whole entity, so the in-memory
                // values of all its mapped fields go out together with the delete fields.
                return await DommelMapper.UpdateAsync<T>(Connection, entity, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 通过ID逻辑删除（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="id">实体标识</param>
        /// <param name="userId">用户ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>删除结果</returns>
        public async Task<bool> LogicDeleteAsync<T>(object id, object userId = null, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            // The transaction is started under DbLock first, so the synchronous Get that follows
            // finds it open and does not start its own; Get itself takes no lock.
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // The loaded entity goes to the entity overload, which takes DbLock for the update; if
            // Get yields null, that overload throws ArgumentNullException.
            return await LogicDeleteAsync<T>(Get<object, T, T>(id), userId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// 删除实体（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entity">实体对象</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>删除结果</returns>
        public async Task<bool> DeleteAsync<T>(T entity, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            // Takes DbLock for the delete only after BeginTransactionAsync has released it.
            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The bool comes straight from DommelMapper.DeleteAsync for the row that entity
                // identifies.
                return await DommelMapper.DeleteAsync<T>(Connection, entity, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 通过ID删除（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="id">实体标识</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>删除结果</returns>
        public async Task<bool> DeleteAsync<T>(object id, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            int result;
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Same key-versus-condition choice as the synchronous Delete by id, made on id's
                // runtime type, so id must not be null here either.
                result = id.GetType().IsSimpleType()
                    ? await SimpleCRUD.DeleteAsync<T>(Connection, id, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false)
                    : await SimpleCRUD.DeleteListAsync<T>(Connection, id, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
                return result > 0;
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 批量删除（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="conditions">查询条件</param>
        /// <param name="parameters">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>删除结果</returns>
        public async Task<bool> DeleteAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default)
        {
            // Raw conditions go through GetFilter, so "Status = 0" becomes "WHERE Status = 0";
            // null or whitespace reaches DeleteListAsync unchanged.
            conditions = GetFilter(conditions);
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            int result = 0;

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                result = await SimpleCRUD.DeleteListAsync<T>(Connection, conditions, parameters, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }

            // result is declared outside the try, so the count is turned into a bool after DbLock
            // is released; true when at least one row was deleted.
            return result > 0;
        }

        /// <summary>
        /// 批量删除（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="predicate">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>删除结果</returns>
        public async Task<bool> DeleteAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Deletes every row matching the predicate; the bool comes from
                // DommelMapper.DeleteMultipleAsync.
                return await DommelMapper.DeleteMultipleAsync<T>(Connection, predicate, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 更新实体（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="entity">实体对象</param>
        /// <param name="mby">修改者信息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>更新结果</returns>
        public async Task<bool> UpdateAsync<T>(T entity, object mby = null, CancellationToken cancellationToken = default)
        {
            // Rejects null before the modify fields are set.
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            var rvd = new Microsoft.AspNetCore.Routing.RouteValueDictionary(entity);
            // Only the modify fields are touched: Mdt and ModifyTime get DateTime.Now when
            // present, Mby and ModifyBy only when mby is not null; this runs before the token is
            // resolved and before any waiting.
            SetModifyFields(rvd, entity, mby);

            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Writes the whole entity back through DommelMapper inside the shared transaction.
                return await DommelMapper.UpdateAsync(Connection, entity, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }
        /// <summary>
        /// 更新实体（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="updateParameters">更新参数</param>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>更新结果</returns>
        public async Task<bool> UpdateAsync<T>(object updateParameters, object whereConditions, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // No audit fields are added here; updateParameters and whereConditions are sent as
                // the caller gave them.
                return await DommelMapper.UpdateAsync<T>(Connection, updateParameters, whereConditions, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 更新实体（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="updateParameters">更新参数</param>
        /// <param name="predicate">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>更新结果</returns>
        public async Task<bool> UpdateAsync<T>(object updateParameters, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Same as the object overload, with rows chosen by the predicate; again no modify
                // fields are added.
                return await DommelMapper.UpdateAsync<T>(Connection, updateParameters, predicate, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 判断数据记录是否存在（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="conditions">查询条件</param>
        /// <param name="parameters">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否存在</returns>
        public async Task<bool> ExistsAsync<T>(string conditions, object parameters = null, CancellationToken cancellationToken = default)
        {
            // Same GetFilter prefixing as the synchronous Exists.
            conditions = GetFilter(conditions);
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SimpleCRUD.ExistsAsync<T>(Connection, conditions, parameters, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 判断数据记录是否存在（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否存在</returns>
        public async Task<bool> ExistsAsync<T>(object whereConditions, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Object form of the async exists check; no GetFilter step.
                return await SimpleCRUD.ExistsAsync<T>(Connection, whereConditions, transaction: _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 判断数据记录是否存在（异步版本）
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <param name="predicate">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否存在</returns>
        public async Task<bool> ExistsAsync<T>(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Predicate form of the async exists check, answered by DommelMapper.
                return await DommelMapper.ExistsAsync<T>(Connection, predicate, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 查询数据集（异步版本）
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>数据读取器</returns>
        public async Task<IDataReader> QueryDataSetAsync(string strSql, object whereConditions = null, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The reader is returned after DbLock is released, and its rows are read from
                // Connection as the caller consumes them.
                return await SimpleCRUD.QueryDataSetAsync(Connection, strSql, whereConditions, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取单条记录（异步版本）
        /// </summary>
        /// <typeparam name="TKey">主键类型</typeparam>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="id">主键值</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果</returns>
        public async Task<TResult> GetAsync<TKey, TEntity, TResult>(TKey id, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The id is the key of TEntity and the row is mapped to TResult, read inside the
                // shared transaction under DbLock.
                return await SimpleCRUD.GetAsync<TEntity, TResult>(Connection, id, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取单条记录（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="orderBy">排序方式</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果</returns>
        public async Task<TResult> GetAsync<TEntity, TResult>(object whereConditions, string orderBy, int? commandTimeout = null, CancellationToken cancellationToken = default)
        {
            // Takes at most one row through the sized GetListAsync, which starts the transaction
            // and holds DbLock itself; this method holds no lock of its own.
            var list = await GetListAsync<TEntity, TResult>(1, orderBy, whereConditions, commandTimeout, cancellationToken).ConfigureAwait(false);

            // Returns the first row when the list has one, and default otherwise.
            if (!list.IsEmpty())
                return list.FirstOrDefault();

            return default;
        }

        /// <summary>
        /// 执行SQL查询（异步版本）
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="sql">SQL语句</param>
        /// <param name="param">参数</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="commandType">命令类型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果</returns>
        public async Task<T> GetAsync<T>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // Only the first row is mapped; the command carries the resolved token, so a
                // cancelled request stops the query.
                var command = new CommandDefinition(sql, param, _transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await Connection.QueryFirstOrDefaultWithProfilerAsync<T>(command).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Logs the SQL text and rethrows the caught exception unchanged.
                _logger.LogError($"SQL执行失败：{sql}");
                throw;
            }
            finally
            {
                Context.DbLock.Release();
            }
        }


        /// <summary>
        /// 根据条件获取单个实体（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果</returns>
        public async Task<TResult> GetAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Returns the first row under orderby, or the default when DommelMapper finds
                // none.
                return await DommelMapper.FirstOrDefaultAsync<TEntity, TResult>(Connection, predicate, orderby, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 根据条件获取实体列表（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default)
        {
            // Passes size 0, the same value the synchronous predicate overload passes.
            return GetListAsync<TEntity, TResult>(0, predicate, orderby, cancellationToken);
        }

        /// <summary>
        /// 根据条件获取实体列表（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="size">数据量</param>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, Expression<Func<TEntity, bool>> predicate, string orderby = "", CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Runs the sized predicate select under DbLock inside the shared transaction.
                return await DommelMapper.SelectAsync<TEntity, TResult>(Connection, size, predicate, orderby, _transaction, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据列表-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="conditions">查询条件</param>
        /// <param name="parameters">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(string conditions = "", object parameters = null, CancellationToken cancellationToken = default)
        {
            // GetFilter runs before the token is resolved, so the same prefixing rules apply as in
            // the synchronous form.
            conditions = GetFilter(conditions);
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SimpleCRUD.GetListAsync<TEntity, TResult>(Connection, conditions, parameters, transaction: _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据列表-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(object whereConditions, int? commandTimeout = null, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Size 0 and an empty orderBy go with the object conditions, matching the
                // synchronous object overload.
                return await SimpleCRUD.GetListAsync<TEntity, TResult>(Connection, whereConditions, 0, string.Empty, _transaction, commandTimeout, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据列表-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="size">数据量</param>
        /// <param name="orderBy">排序方式</param>
        /// <param name="conditions">查询条件</param>
        /// <param name="parameters">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, string orderBy, string conditions = "", object parameters = null, CancellationToken cancellationToken = default)
        {
            // Conditions are prefixed by GetFilter; size and orderBy go to SimpleCRUD unchanged.
            conditions = GetFilter(conditions);
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SimpleCRUD.GetListAsync<TEntity, TResult>(Connection, conditions, parameters, size, orderBy, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据分页-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="size">数据量</param>
        /// <param name="orderBy">排序方式</param>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public async Task<IEnumerable<TResult>> GetListAsync<TEntity, TResult>(int size, string orderBy, object whereConditions, int? commandTimeout = null, CancellationToken cancellationToken = default)
        {
            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Sized, ordered object form; no GetFilter step because the conditions are an
                // object.
                return await SimpleCRUD.GetListAsync<TEntity, TResult>(Connection, whereConditions, size, orderBy, _transaction, commandTimeout, _logger, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 获取数据分页-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页数量</param>
        /// <param name="conditions">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="parameters">参数</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>分页查询结果</returns>
        public async Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, string conditions, string orderby, object parameters = null, CancellationToken cancellationToken = default)
        {
            IEnumerable<TResult> list = Array.Empty<TResult>();

            // Prefixed once here; CountAsync applies GetFilter again and leaves the WHERE-prefixed
            // string unchanged.
            conditions = GetFilter(conditions);
            cancellationToken = GetCancellationToken(cancellationToken);

            // CountAsync opens the connection, starts the transaction and takes and releases
            // DbLock itself, so the lock is taken here only afterwards, around the page query.
            var total = await CountAsync<TEntity>(conditions, parameters, cancellationToken).ConfigureAwait(false);
            // With total 0 the page query is skipped and the result is an empty page carrying
            // total 0.
            if (total > 0)
            {
                await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    list = await SimpleCRUD.GetListPagedAsync<TEntity, TResult>(Connection, pageIndex, pageSize, conditions, orderby, parameters, _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    Context.DbLock.Release();
                }
            }
            return new PagedList<TResult>(list, total, pageSize, pageIndex);
        }

        /// <summary>
        /// 获取数据分页-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页数量</param>
        /// <param name="whereConditions">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>分页查询结果</returns>
        public async Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, object whereConditions, string orderby, CancellationToken cancellationToken = default)
        {
            IEnumerable<TResult> list = Array.Empty<TResult>();

            cancellationToken = GetCancellationToken(cancellationToken);

            // Same count-then-page order; the count has already started the transaction the page
            // query uses.
            var total = await CountAsync<TEntity>(whereConditions, cancellationToken).ConfigureAwait(false);
            if (total > 0)
            {
                await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    list = await SimpleCRUD.GetListPagedAsync<TEntity, TResult>(Connection, pageIndex, pageSize, whereConditions, orderby, transaction: _transaction, logger: _logger, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    Context.DbLock.Release();
                }
            }
            return new PagedList<TResult>(list, total, pageSize, pageIndex);
        }

        /// <summary>
        /// 获取数据分页-自定义语句（异步版本）
        /// </summary>
        /// <typeparam name="TEntity">实体类型</typeparam>
        /// <typeparam name="TResult">返回类型</typeparam>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页数量</param>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>分页查询结果</returns>
        public async Task<PagedList<TResult>> GetPagedAsync<TEntity, TResult>(int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby, CancellationToken cancellationToken = default)
        {
            IEnumerable<TResult> list = Array.Empty<TResult>();

            cancellationToken = GetCancellationToken(cancellationToken);

            // Predicate total through the expression overload of CountAsync, so the total and the
            // page come from the same predicate.
            var total = await CountAsync(predicate, cancellationToken).ConfigureAwait(false);
            if (total > 0)
            {
                await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The page is selected by DommelMapper with pageIndex and pageSize while
                    // DbLock is held.
                    list = await DommelMapper.SelectAsync<TEntity, TResult>(Connection, pageIndex, pageSize, predicate, orderby, _transaction, _logger, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    Context.DbLock.Release();
                }
            }
            return new PagedList<TResult>(list, total, pageSize, pageIndex);
        }

        /// <summary>
        /// 查询数据列表（异步版本）
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="sql">SQL语句</param>
        /// <param name="param">参数</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="commandType">命令类型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>查询结果列表</returns>
        public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            IEnumerable<T> list;

            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Buffered, so in Dapper the rows are read into memory while DbLock is held and
                // the returned list no longer needs the connection.
                var command = new CommandDefinition(sql, param, _transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                list = await Connection.QueryWithProfilerAsync<T>(command).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError($"SQL执行失败：{sql}");
                // The caught exception becomes the InnerException of a plain Exception, so callers
                // that catch provider exception types must look at InnerException.
                throw new Exception("数据库查询操作失败", ex);
            }
            finally
            {
                Context.DbLock.Release();
            }

            return list;
        }

        /// <summary>
        /// 查询数据列表（异步版本）
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="param">参数</param>
        /// <param name="buffered">是否缓冲</param>
        /// <param name="commandTimeout">命令超时时间</param>
        /// <param name="commandType">命令类型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>多结果集读取器</returns>
        public async Task<SqlMapper.GridReader> QueryMultipleAsync(string sql, object param = null, bool buffered = false, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            SqlMapper.GridReader gridReader;

            cancellationToken = GetCancellationToken(cancellationToken);

            await BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var command = new CommandDefinition(sql, param, _transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                // The GridReader is returned after DbLock is released; its result sets are read
                // from Connection as the caller consumes them.
                gridReader = await Connection.QueryMultipleWithProfilerAsync(command).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError($"多结果集查询失败：{sql}");
                // Wrapped the same way as in QueryAsync, with the caught exception as
                // InnerException.
                throw new Exception("数据库多结果集操作失败", ex);
            }
            finally
            {
                Context.DbLock.Release();
            }
            return gridReader;
        }

        /// <summary>
        /// 异步打开数据库连接
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        public virtual async Task OpenAsync(CancellationToken cancellationToken = default)
        {
            // State is checked before the token is resolved, so an already open connection returns
            // without consulting HttpContext.
            if (Connection.State == ConnectionState.Open)
                return;

            cancellationToken = GetCancellationToken(cancellationToken);

            var watch = new Stopwatch();
            watch.Start();

            // A DbConnection uses the provider's async open with cancellation; other IDbConnection
            // types open synchronously on a thread-pool thread, where the token only stops the
            // work from starting.
            if (Connection is DbConnection dbConnection)
            {
                await dbConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Task.Run(() => Connection.Open(), cancellationToken).ConfigureAwait(false);
            }

            watch.Stop();
            if (watch.ElapsedMilliseconds > 10)
            {
                _logger.LogInformation($"数据库连接已打开，耗时：{watch.ElapsedMilliseconds}毫秒");
            }
        }

        /// <summary>
        /// 异步开启事务
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        public virtual async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            // The token is resolved before the lock wait, so a request abort can end the wait
            // itself.
            cancellationToken = GetCancellationToken(cancellationToken);

            // Taken around the open and the begin, so concurrent async calls on one context neither
            // open the connection twice nor start a second transaction.
            await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await OpenAsync(cancellationToken).ConfigureAwait(false);

                // Returning inside the try still runs the finally, so DbLock is released when
                // transactions are off.
                if (!Context.UseTransaction)
                    return;

                // OpenAsync has already created the connection, so this comes down to whether a
                // transaction is already open.
                if (_connection == null || _transaction == null)
                {
                    var watch = new Stopwatch();
                    watch.Start();

                    if (Connection is DbConnection dbConnection)
                    {
                        // DbConnection.BeginTransactionAsync returns a DbTransaction stored in the
                        // IDbTransaction field; CommitAsync and RollBackAsync later test for
                        // DbTransaction to choose their async calls.
                        _transaction = await dbConnection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                        _logger.LogWarning("[Database Transaction] Starting a new transaction.");
                    }
                    else
                    {
                        _transaction = await Task.Run(() => Connection.BeginTransaction(), cancellationToken).ConfigureAwait(false);
                        _logger.LogWarning("[Database Transaction] Starting a new transaction.");
                    }

                    // Same CAP lookup as the synchronous start: CAP is given the new transaction
                    // so its commit and rollback act on it.
                    _capTransaction = _provider.GetService<DotNetCore.CAP.CapTransactionBase>();
                    if (_capTransaction != null)
                    {
                        _capTransaction.DbTransaction = _transaction;
                    }

                    watch.Stop();
                    if (watch.ElapsedMilliseconds > 10)
                    {
                        _logger.LogInformation($"开启数据库事务，耗时：{watch.ElapsedMilliseconds}毫秒");
                    }
                }
            }
            finally
            {
                Context.DbLock.Release();
            }
        }

        /// <summary>
        /// 异步提交事务
        /// </summary>
        /// <param name="action">提交后的回调</param>
        /// <param name="cancellationToken">取消令牌</param>
        public virtual async Task CommitAsync(Action action = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Uses the same skip rules as Commit: a prior rollback, no transaction, or an
                // exception other than NotRollBackException returns without committing or running
                // action.
                cancellationToken = GetCancellationToken(cancellationToken);

                if (IsRollback || _transaction == null)
                    return;

                if (Context.Exception != null && Context.Exception is not NotRollBackException)
                    return;

                var watch = new Stopwatch();
                watch.Start();

                // The commit and the disposal happen under DbLock, so no async command runs on the
                // transaction while it ends.
                await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (_capTransaction != null)
                    {
                        await _capTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                    }
                    else if (_transaction != null)
                    {
                        if (_transaction is DbTransaction dbTransaction)
                        {
                            await dbTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await Task.Run(() => _transaction.Commit(), cancellationToken).ConfigureAwait(false);
                        }
                        _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                    }
                    _transaction.Dispose();
                    // Cleared inside the lock, so the next BeginTransactionAsync, which waits on
                    // the same lock, sees null and starts a fresh transaction.
                    _transaction = null;
                }
                finally
                {
                    Context.DbLock.Release();
                }

                // The callback runs after DbLock is released, so it never runs while the lock is
                // held; its exceptions reach the catch below and are rethrown.
                action?.Invoke(); // 执行回调函数

                watch.Stop();
                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"提交数据库事务，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 异步回滚事务
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        public virtual async Task RollBackAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Like RollBack, errors are logged and not rethrown; this includes an
                // OperationCanceledException from a cancelled token while waiting for DbLock.
                cancellationToken = GetCancellationToken(cancellationToken);

                if (IsRollback)
                    return;

                var watch = new Stopwatch();
                watch.Start();

                // Set before the lock wait, so Commit, CommitAsync and disposal skip committing
                // even if this rollback never completes.
                IsRollback = true;
                if (_transaction != null)
                {
                    // DbLock is taken only when there is a transaction to roll back.
                    await Context.DbLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        if (_capTransaction != null)
                        {
                            await _capTransaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                            _logger.LogError("[Database Transaction] Transaction rolled back due to an error.");
                        }
                        else if (_transaction != null)
                        {
                            if (_transaction is DbTransaction dbTransaction)
                            {
                                // A DbTransaction is rolled back asynchronously with the token;
                                // other IDbTransaction types roll back on a thread-pool thread.
                                await dbTransaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                            }
                            else
                            {
                                await Task.Run(() => _transaction.Rollback(), cancellationToken).ConfigureAwait(false);
                            }
                            _logger.LogError("[Database Transaction] Transaction rolled back due to an error.");
                        }
                    }
                    finally
                    {
                        Context.DbLock.Release();
                    }
                }

                watch.Stop();
                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"回滚数据库事务，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// 异步释放资源
        /// </summary>
        /// <returns>释放资源任务</returns>
        public virtual async ValueTask DisposeAsync()
        {
            var watch = new Stopwatch();
            watch.Start();

            try
            {
                try
                {
                    // Same decision as Dispose: commit when there was no rollback and
                    // Context.Exception is null or a NotRollBackException, roll back otherwise.
                    if (IsRollback == false && _transaction != null)
                    {
                        if (Context.Exception == null || Context.Exception is NotRollBackException)
                        {
                            if (_capTransaction != null)
                            {
                                // The commit calls here pass no token, so a cancelled request does
                                // not stop the commit during disposal.
                                await _capTransaction.CommitAsync().ConfigureAwait(false);
                                _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                            }
                            else if (_transaction != null)
                            {
                                if (_transaction is DbTransaction dbTransaction)
                                {
                                    await dbTransaction.CommitAsync().ConfigureAwait(false);
                                }
                                else
                                {
                                    await Task.Run(() => _transaction.Commit()).ConfigureAwait(false);
                                }
                                _logger.LogWarning("[Database Transaction] Transaction committed successfully.");
                            }
                        }
                        else
                        {
                            // Called without a token, so GetCancellationToken falls back to the
                            // request's abort token; RollBackAsync swallows its errors, so the
                            // release steps below still run.
                            await RollBackAsync().ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    // DbTransaction and DbConnection are released through their async Dispose. Other
                    // implementations are released on the thread pool.
                    // Both happen even when the commit above threw.
                    if (_transaction != null)
                    {
                        if (_transaction is DbTransaction dbTransaction)
                        {
                            await dbTransaction.DisposeAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            await Task.Run(() => _transaction.Dispose()).ConfigureAwait(false);
                        }
                        _transaction = null;
                    }

                    if (_connection != null)
                    {
                        if (_connection.State != ConnectionState.Closed)
                        {
                            // A DbConnection closes asynchronously; other connection types close
                            // on a thread-pool thread.
                            if (_connection is DbConnection dbConnection)
                            {
                                await dbConnection.CloseAsync().ConfigureAwait(false);
                            }
                            else
                            {
                                await Task.Run(() => _connection.Close()).ConfigureAwait(false);
                            }
                        }

                        if (_connection is DbConnection dbConnection2)
                        {
                            await dbConnection2.DisposeAsync().ConfigureAwait(false);
                        }
                        else
                        {
                            await Task.Run(() => _connection.Dispose()).ConfigureAwait(false);
                        }
                    }
                }

                // Set only when every step succeeded; if any step throws, the error is logged and
                // rethrown and IsDisposed stays false.
                IsDisposed = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
            finally
            {
                watch.Stop();

                if (watch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"释放数据库连接，耗时：{watch.ElapsedMilliseconds}毫秒");
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fills creation and modification fields for inserts under short and long property names,
        /// so an entity with either Cdt or CreateTime gets the current time. DateTime.Now is local
        /// time and read on each call, so Cdt and Mdt on one entity can differ by a few ticks. With
        /// user null the user fields stay as they are.
        /// </summary>
        private void SetAuditFields<T>(Microsoft.AspNetCore.Routing.RouteValueDictionary rvd, T entity, object user)
        {
            // 智能匹配创建时间相关字段 (Cdt及常见命名)
            SetFieldIfExists(rvd, entity, "Cdt", DateTime.Now);
            SetFieldIfExists(rvd, entity, "CreateTime", DateTime.Now);

            // 智能匹配创建者相关字段 (Cby及常见命名)
            SetFieldIfExists(rvd, entity, "Cby", user);
            SetFieldIfExists(rvd, entity, "CreateBy", user);

            // 智能匹配修改时间相关字段 (Mdt及常见命名)
            SetFieldIfExists(rvd, entity, "Mdt", DateTime.Now);
            SetFieldIfExists(rvd, entity, "ModifyTime", DateTime.Now);

            // 智能匹配修改者相关字段 (Mby及常见命名)
            SetFieldIfExists(rvd, entity, "Mby", user);
            SetFieldIfExists(rvd, entity, "ModifyBy", user);
        }

        /// <summary>
        /// Fills soft-delete fields under three spellings each. Example: an entity with IsDeleted
        /// and DeletedTime gets true and the current local time, and its DeleteBy only when user is
        /// not null.
        /// </summary>
        private void SetDeleteFields<T>(Microsoft.AspNetCore.Routing.RouteValueDictionary rvd, T entity, object user)
        {
            // 智能匹配删除标记相关字段 (IsDel及常见命名)
            SetFieldIfExists(rvd, entity, "IsDel", true);
            SetFieldIfExists(rvd, entity, "IsDeleted", true);
            SetFieldIfExists(rvd, entity, "IsDelete", true);

            // 智能匹配删除时间相关字段 (Ddt及常见命名)
            SetFieldIfExists(rvd, entity, "Ddt", DateTime.Now);
            SetFieldIfExists(rvd, entity, "DeletedTime", DateTime.Now);
            SetFieldIfExists(rvd, entity, "DeletedDate", DateTime.Now);

            // 智能匹配删除者相关字段 (Dby及常见命名)
            SetFieldIfExists(rvd, entity, "Dby", user);
            SetFieldIfExists(rvd, entity, "DeleteBy", user);
            SetFieldIfExists(rvd, entity, "DeleteUser", user);
        }

        /// <summary>
        /// Subset of the insert fields used for updates: the creation fields are not touched, so an
        /// update leaves Cdt and Cby as loaded.
        /// </summary>
        private void SetModifyFields<T>(Microsoft.AspNetCore.Routing.RouteValueDictionary rvd, T entity, object user)
        {
            // 智能匹配修改时间相关字段 (Mdt及常见命名)
            SetFieldIfExists(rvd, entity, "Mdt", DateTime.Now);
            SetFieldIfExists(rvd, entity, "ModifyTime", DateTime.Now);

            // 智能匹配修改者相关字段 (Mby及常见命名)
            SetFieldIfExists(rvd, entity, "Mby", user);
            SetFieldIfExists(rvd, entity, "ModifyBy", user);
        }

        /// <summary>
        /// Sets a field only when the entity has a property of that name and the value is not null,
        /// so false or a DateTime is written while a null user is skipped.
        /// </summary>
        private void SetFieldIfExists<T>(Microsoft.AspNetCore.Routing.RouteValueDictionary rvd, T entity, string fieldName, object value)
        {
            // RouteValueDictionary compares keys without regard to case, so a property named cdt
            // also passes this check for "Cdt".
            if (rvd.ContainsKey(fieldName) && value != null)
            {
                entity.SetValue(fieldName, value);
            }
        }

        /// <summary>
        /// The caller's token wins. Otherwise the current request's RequestAborted is used, and
        /// without an accessor or an HttpContext the result is the default token, which never
        /// cancels.
        /// </summary>
        private CancellationToken GetCancellationToken(CancellationToken cancellationToken = default)
        {
            // CancellationToken.None equals default, so passing None explicitly still falls back
            // to the request's abort token.
            if (cancellationToken != default)
                return cancellationToken;

            if (_httpContextAccessor != null && _httpContextAccessor.HttpContext != null)
            {
                return _httpContextAccessor.HttpContext.RequestAborted;
            }
            return default;
        }
        #endregion
    }
}
