/*
 * Times each Dapper query or command run on an IDbConnection or DbConnection and writes a console
 * entry for it. Each public method starts a Stopwatch and passes its arguments to the matching
 * Dapper method. Overloads that take raw SQL with a cancellation token first pack the arguments
 * into a CommandDefinition. In a finally block the method stops the clock and hands the SQL text,
 * the parameter object and the stopwatch to WriteExecuteSqlLog, so an entry appears whether the
 * call returns or throws. The writers colour the entry by the SQL's first keyword under one shared
 * lock. GetLoggingMessage builds the text, with a table line for entity types and a masked,
 * shortened dump of the parameters.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace VelraTro.DataAccess.Dapper
{
    /// <summary>
    /// All timing state is local to each call, and the only shared static member is
    /// ConsoleColorLock. Calls can therefore run at the same time and only take turns while an
    /// entry is being written.
    /// </summary>
    public static class DbConnectionExtentions
    {
        /// <summary>
        /// Returns the affected-row count from Dapper's Execute. If Execute throws, the finally
        /// still logs with the time spent so far, and then the exception propagates. Because the
        /// logging runs inside finally, an exception thrown while logging would replace an
        /// exception from Execute.
        /// </summary>
        public static int ExecuteWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            // Zero is only a starting value. On success Execute overwrites it, and on failure the
            // method leaves by exception, so this zero is never returned.
            int result = 0;
            // The clock starts before the try, so the measured time covers the whole Dapper call,
            // including any connection opening Dapper does for a closed connection.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                result = cnn.Execute(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                // Uses the fixed label Execute and the type-less writer, so the entry has no table
                // line.
                WriteExecuteSqlLog(methodName: "Execute", sql: sql, param: param, stopwatch: stopwatch);
            }
            return result;
        }

        /// <summary>
        /// Transaction, timeout, flags and cancellation token all come from the caller's
        /// CommandDefinition. The entry reads the SQL and the parameter object back from
        /// CommandText and Parameters.
        /// </summary>
        public static int ExecuteWithProfiler(this IDbConnection cnn, CommandDefinition command)
        {
            int result = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                result = cnn.Execute(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Execute", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
            return result;
        }

        /// <summary>
        /// Returns the first column of the first row as Dapper gives it, untyped. The local is read
        /// only after the finally has written the entry.
        /// </summary>
        public static object? ExecuteScalarWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            object? executeScalar;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                executeScalar = cnn.ExecuteScalar(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteScalar", sql: sql, param: param, stopwatch: stopwatch);
            }
            return executeScalar;
        }

        /// <summary>
        /// Dapper converts the scalar to T. Returning from inside the try still runs the finally
        /// before the value leaves the method. The generic writer is used, so an entity T gets a
        /// table line; a scalar such as int or string does not.
        /// </summary>
        public static T ExecuteScalarWithProfiler<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.ExecuteScalar<T>(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "ExecuteScalar", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Untyped scalar for a prepared CommandDefinition. It is logged through the type-less
        /// writer under the label ExecuteScalar.
        /// </summary>
        public static object? ExecuteScalarWithProfiler(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.ExecuteScalar(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteScalar", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed scalar for a prepared CommandDefinition. typeof(T) goes to the typed writer, so
        /// the table line depends on T.
        /// </summary>
        public static T ExecuteScalarWithProfiler<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.ExecuteScalar<T>(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "ExecuteScalar", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns an open reader that the caller must read and dispose. The clock stops as soon as
        /// Dapper hands back the reader, so the logged time covers running the command, not reading
        /// its rows.
        /// </summary>
        public static IDataReader ExecuteReaderWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.ExecuteReader(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReader", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// The reader comes from a prepared CommandDefinition. Timing stops when the reader is
        /// handed back, as in the string overload.
        /// </summary>
        public static IDataReader ExecuteReaderWithProfiler(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.ExecuteReader(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReader", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// commandBehavior, for example CommandBehavior.SingleRow, is passed to Dapper's
        /// ExecuteReader unchanged. The log entry does not record it.
        /// </summary>
        public static IDataReader ExecuteReaderWithProfiler(this IDbConnection cnn, CommandDefinition command, CommandBehavior commandBehavior)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.ExecuteReader(command, commandBehavior);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReader", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns rows as dynamic objects typed as object. With buffered true every row is read
        /// into memory before the method returns, so the time includes fetching them. With buffered
        /// false the rows are read as the caller enumerates, after this entry has been written.
        /// </summary>
        public static IEnumerable<object> QueryWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, param, transaction, buffered, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Dapper's QueryFirst throws when the query yields no rows and ignores rows after the
        /// first. When it throws, the finally still writes the entry.
        /// </summary>
        public static object QueryFirstWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirst(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirst", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns null when the query yields no rows. Otherwise it returns the first row as a
        /// dynamic object.
        /// </summary>
        public static object? QueryFirstOrDefaultWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirstOrDefault(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefault", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Dapper's QuerySingle throws for zero rows and also for more than one row. Either way the
        /// entry is still written.
        /// </summary>
        public static object QuerySingleWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingle(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingle", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns null for zero rows and throws for more than one. Exactly one row is returned as
        /// a dynamic object.
        /// </summary>
        public static object? QuerySingleOrDefaultWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingleOrDefault(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleOrDefault", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Maps rows to T. The generic writer is used, so for an entity T the entry starts with the
        /// table name. The buffered flag decides whether the timing includes fetching every row.
        /// </summary>
        public static IEnumerable<T> QueryWithProfiler<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query<T>(sql, param, transaction, buffered, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Throws when there are no rows. The entry uses the typed writer, so an entity T is named
        /// by table.
        /// </summary>
        public static T QueryFirstWithProfiler<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirst<T>(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QueryFirst", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns default(T) when no row comes back, which is null for a reference type and for
        /// example 0 for int. An empty result therefore cannot be told apart from a row holding
        /// that value.
        /// </summary>
        public static T? QueryFirstOrDefaultWithProfiler<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirstOrDefault<T>(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QueryFirstOrDefault", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Throws for zero rows or more than one. Exactly one row is mapped to T, and the entry
        /// goes through the typed writer.
        /// </summary>
        public static T QuerySingleWithProfiler<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingle<T>(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QuerySingle", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns default(T) for zero rows and throws for two or more. The table line depends on
        /// whether T is an entity.
        /// </summary>
        public static T? QuerySingleOrDefaultWithProfiler<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingleOrDefault<T>(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QuerySingleOrDefault", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Maps rows to a runtime Type instead of a generic argument. type is also passed to the
        /// typed writer, so an entity type gets its table line just as in the generic overloads.
        /// </summary>
        public static IEnumerable<object> QueryWithProfiler(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(type, sql, param, transaction, buffered, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(type: type, methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed form of QueryFirst. It throws on no rows and still logs with the given
        /// type.
        /// </summary>
        public static object? QueryFirstWithProfiler(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirst(type, sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(type: type, methodName: "QueryFirst", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed form of QueryFirstOrDefault. It returns null when the query finds nothing.
        /// </summary>
        public static object? QueryFirstOrDefaultWithProfiler(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirstOrDefault(type, sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(type: type, methodName: "QueryFirstOrDefault", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed form of QuerySingle. It throws unless exactly one row comes back.
        /// </summary>
        public static object QuerySingleWithProfiler(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingle(type, sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(type: type, methodName: "QuerySingle", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed form of QuerySingleOrDefault. It returns null for zero rows and throws for
        /// more than one.
        /// </summary>
        public static object? QuerySingleOrDefaultWithProfiler(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingleOrDefault(type, sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(type: type, methodName: "QuerySingleOrDefault", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Whether rows are buffered, and so whether fetching them falls inside the timing, depends
        /// on the Buffered flag in command.Flags. There is no separate argument for it.
        /// </summary>
        public static IEnumerable<T> QueryWithProfiler<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query<T>(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "Query", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed QueryFirst for a prepared command. The entry reads SQL and parameters from the
        /// definition.
        /// </summary>
        public static T QueryFirstWithProfiler<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirst<T>(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QueryFirst", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed QueryFirstOrDefault for a prepared command. It returns default(T) for no rows.
        /// </summary>
        public static T? QueryFirstOrDefaultWithProfiler<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryFirstOrDefault<T>(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QueryFirstOrDefault", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed QuerySingle for a prepared command. It throws on zero or several rows.
        /// </summary>
        public static T QuerySingleWithProfiler<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingle<T>(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QuerySingle", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed QuerySingleOrDefault for a prepared command. It throws only when two or more rows
        /// come back.
        /// </summary>
        public static T? QuerySingleOrDefaultWithProfiler<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QuerySingleOrDefault<T>(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QuerySingleOrDefault", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns a GridReader over several result sets, which the caller reads in order and
        /// disposes. The logged time ends when Dapper hands back the GridReader, before any set is
        /// read.
        /// </summary>
        public static SqlMapper.GridReader QueryMultipleWithProfiler(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryMultiple(sql, param, transaction, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryMultiple", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// GridReader from a prepared CommandDefinition. Reading and disposing the result sets is
        /// left to the caller, as in the string overload.
        /// </summary>
        public static SqlMapper.GridReader QueryMultipleWithProfiler(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.QueryMultiple(command);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryMultiple", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Splits each row into a TFirst and a TSecond at the column named by splitOn and combines
        /// them through map. For example, with the default splitOn of Id and columns OrderId,
        /// Total, Id, Name, TFirst gets OrderId and Total and TSecond gets Id and Name. The entry
        /// uses the type-less writer, so there is no table line.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TFirst, TSecond, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Three-way mapping. splitOn can list one column name per boundary, separated by commas. A
        /// lone Id is used for every boundary.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TFirst, TSecond, TThird, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Four-way mapping with the same splitting and logging as the two-type overload. map
        /// receives possibly null parts when a split section is all null.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TFirst, TSecond, TThird, TFourth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Five-way mapping. The entry is still labelled Query and logged without a type.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TFirst, TSecond, TThird, TFourth, TFifth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Six-way mapping. Buffering follows the buffered argument, as in the smaller overloads.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TSixth?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Seven-way mapping, the largest arity given here. Beyond that, the Type[] overload below
        /// covers any number of parts.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TSixth?, TSeventh?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Takes the part types as an array, so the number of parts is decided at run time. map
        /// receives an object?[] whose entries follow the order of types, one element per type.
        /// </summary>
        public static IEnumerable<TReturn> QueryWithProfiler<TReturn>(this IDbConnection cnn, string sql, Type[] types, Func<object?[], TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return cnn.Query(sql, types, map, param, transaction, buffered, splitOn, commandTimeout, commandType);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "Query", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Packs the arguments into a CommandDefinition with CommandFlags.Buffered. Every row is
        /// read before the task completes, so the logged time includes fetching them.
        /// </summary>
        public static async Task<IEnumerable<object>> QueryWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // CancellationToken.None equals default, so passing it explicitly counts as
                // passing nothing. Such a call inside a web request still receives the request's
                // abort token.
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                // ConfigureAwait(false) lets the rest of the method, including the console write
                // in the finally, run without going back to the caller's synchronization context.
                return await cnn.QueryAsync(command).ConfigureAwait(false);
            }
            finally
            {
                // In an async method the finally runs only once the awaited task completes or
                // faults. The elapsed time therefore spans the whole asynchronous wait, not just
                // the synchronous start.
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Flags and token come from the caller's CommandDefinition; GetCancellationToken is not
        /// consulted. A definition built with no token is run with none.
        /// </summary>
        public static async Task<IEnumerable<object>> QueryWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async QueryFirst on a prepared command. A query with no rows faults the task, and the
        /// entry is still written.
        /// </summary>
        public static async Task<object?> QueryFirstWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryFirstAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async QueryFirstOrDefault on a prepared command. It completes with null when nothing
        /// matches.
        /// </summary>
        public static async Task<object?> QueryFirstOrDefaultWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryFirstOrDefaultAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefaultAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async QuerySingle on a prepared command. It faults for zero rows or more than one.
        /// </summary>
        public static async Task<object?> QuerySingleWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QuerySingleAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async QuerySingleOrDefault on a prepared command. It gives null for zero rows and faults
        /// for several.
        /// </summary>
        public static async Task<object?> QuerySingleOrDefaultWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QuerySingleOrDefaultAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleOrDefaultAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Buffered typed query. The entry goes through the type-less writer, so it has no table
        /// line for any T.
        /// </summary>
        public static async Task<IEnumerable<T>> QueryWithProfilerAsync<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.QueryAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Uses CommandFlags.None instead of Buffered. Only the first row is taken, so buffering is
        /// not asked for.
        /// </summary>
        public static async Task<T> QueryFirstWithProfilerAsync<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await cnn.QueryFirstAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Completes with default(T) when no row is found. The token is resolved the same way as in
        /// the other raw-SQL async overloads.
        /// </summary>
        public static async Task<T?> QueryFirstOrDefaultWithProfilerAsync<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await cnn.QueryFirstOrDefaultAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefaultAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Faults unless exactly one row comes back. The entry uses the label QuerySingleAsync and
        /// has no table line.
        /// </summary>
        public static async Task<T> QuerySingleWithProfilerAsync<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await cnn.QuerySingleAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Completes with default(T) for zero rows and faults for two or more. The flags are None
        /// because at most one row is kept.
        /// </summary>
        public static async Task<T?> QuerySingleOrDefaultWithProfilerAsync<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await cnn.QuerySingleOrDefaultAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleOrDefaultAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Untyped async QueryFirst. The CommandDefinition is built inline rather than in a local;
        /// the effect is the same.
        /// </summary>
        public static async Task<object?> QueryFirstWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QueryFirstAsync(new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Untyped async QueryFirstOrDefault. It yields null for an empty result.
        /// </summary>
        public static async Task<object?> QueryFirstOrDefaultWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QueryFirstOrDefaultAsync(new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefaultAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Untyped async QuerySingle. It faults on zero or multiple rows.
        /// </summary>
        public static async Task<object?> QuerySingleWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QuerySingleAsync(new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Untyped async QuerySingleOrDefault. It yields null for zero rows and faults for several.
        /// </summary>
        public static async Task<object?> QuerySingleOrDefaultWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QuerySingleOrDefaultAsync(new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleOrDefaultAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Buffered query mapped to a runtime Type. The type is not passed to the writer here, so
        /// the entry has no table line.
        /// </summary>
        public static async Task<IEnumerable<object>> QueryWithProfilerAsync(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QueryAsync(type, new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QueryFirst with the token filled in from the request when the caller
        /// gives none.
        /// </summary>
        public static async Task<object?> QueryFirstWithProfilerAsync(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QueryFirstAsync(type, new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QueryFirstOrDefault. It yields null for an empty result.
        /// </summary>
        public static async Task<object?> QueryFirstOrDefaultWithProfilerAsync(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                return await cnn.QueryFirstOrDefaultAsync(type, new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken)).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefaultAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QuerySingle. It faults unless exactly one row is returned.
        /// </summary>
        public static async Task<object?> QuerySingleWithProfilerAsync(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await cnn.QuerySingleAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QuerySingleOrDefault. It yields null for none and faults for
        /// several.
        /// </summary>
        public static async Task<object?> QuerySingleOrDefaultWithProfilerAsync(this IDbConnection cnn, Type type, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.None, cancellationToken);
                return await cnn.QuerySingleOrDefaultAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleOrDefaultAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed async query on a prepared command. Buffering and the token are whatever command
        /// carries.
        /// </summary>
        public static async Task<IEnumerable<T>> QueryWithProfilerAsync<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async query on a prepared command. It is logged without a table line.
        /// </summary>
        public static async Task<IEnumerable<object>> QueryWithProfilerAsync(this IDbConnection cnn, Type type, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QueryFirst on a prepared command. An empty result faults the task
        /// after the entry is written.
        /// </summary>
        public static async Task<object?> QueryFirstWithProfilerAsync(this IDbConnection cnn, Type type, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryFirstAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed async QueryFirst on a prepared command. The entry goes through the type-less
        /// writer.
        /// </summary>
        public static async Task<T> QueryFirstWithProfilerAsync<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryFirstAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QueryFirstOrDefault on a prepared command. It yields null when
        /// nothing matches.
        /// </summary>
        public static async Task<object?> QueryFirstOrDefaultWithProfilerAsync(this IDbConnection cnn, Type type, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryFirstOrDefaultAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefaultAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed async QueryFirstOrDefault on a prepared command. It yields default(T) when nothing
        /// matches.
        /// </summary>
        public static async Task<T?> QueryFirstOrDefaultWithProfilerAsync<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryFirstOrDefaultAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryFirstOrDefaultAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QuerySingle on a prepared command. It faults for zero or multiple
        /// rows.
        /// </summary>
        public static async Task<object?> QuerySingleWithProfilerAsync(this IDbConnection cnn, Type type, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QuerySingleAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed async QuerySingle on a prepared command. It faults unless exactly one row comes
        /// back.
        /// </summary>
        public static async Task<T> QuerySingleWithProfilerAsync<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QuerySingleAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QuerySingleAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Runtime-typed async QuerySingleOrDefault on a prepared command. The given type goes to
        /// the typed writer, so an entity type's entry starts with its table name.
        /// </summary>
        public static async Task<object?> QuerySingleOrDefaultWithProfilerAsync(this IDbConnection cnn, Type type, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QuerySingleOrDefaultAsync(type, command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(type: type, methodName: "QuerySingleOrDefaultAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Typed async QuerySingleOrDefault on a prepared command. The entry goes through the
        /// generic writer, so an entity T gets a table line.
        /// </summary>
        public static async Task<T?> QuerySingleOrDefaultWithProfilerAsync<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QuerySingleOrDefaultAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog<T>(methodName: "QuerySingleOrDefaultAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async non-query that completes with the affected-row count. The definition carries
        /// CommandFlags.Buffered together with the resolved token.
        /// </summary>
        public static async Task<int> ExecuteWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.ExecuteAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async non-query on a prepared command, logged under the label ExecuteAsync.
        /// </summary>
        public static async Task<int> ExecuteWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// buffered maps to CommandFlags: true gives Buffered and false gives None. The columns are
        /// split at splitOn as in the synchronous multi-map overloads.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandFlags flags = buffered ? CommandFlags.Buffered : CommandFlags.None;
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, flags, cancellationToken);
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Two-way async mapping on a prepared command. Buffering and the token come from
        /// command.Flags and its token, not from arguments.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TReturn>(this IDbConnection cnn, CommandDefinition command, Func<TFirst?, TSecond?, TReturn> map, string splitOn = "Id")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Three-way async mapping. It builds the flags and the token the same way as the two-type
        /// overload.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandFlags flags = buffered ? CommandFlags.Buffered : CommandFlags.None;
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, flags, cancellationToken);
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Three-way async mapping on a prepared command. splitOn defaults to Id.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TReturn>(this IDbConnection cnn, CommandDefinition command, Func<TFirst?, TSecond?, TThird?, TReturn> map, string splitOn = "Id")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Four-way async mapping. The buffered-to-flags choice is inlined into the
        /// CommandDefinition call.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, buffered ? CommandFlags.Buffered : CommandFlags.None, cancellationToken);
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Four-way async mapping on a prepared command, logged under the label QueryAsync.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TReturn>(this IDbConnection cnn, CommandDefinition command, Func<TFirst?, TSecond?, TThird?, TFourth?, TReturn> map, string splitOn = "Id")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Five-way async mapping. It resolves the token from the request when the caller gives
        /// none.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TFifth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, buffered ? CommandFlags.Buffered : CommandFlags.None, cancellationToken);
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Five-way async mapping on a prepared command.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TFifth, TReturn>(this IDbConnection cnn, CommandDefinition command, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TReturn> map, string splitOn = "Id")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Six-way async mapping. It follows the same flags and token steps as the smaller arities.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TSixth?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandFlags flags = buffered ? CommandFlags.Buffered : CommandFlags.None;
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, flags, cancellationToken);
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Six-way async mapping on a prepared command.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TReturn>(this IDbConnection cnn, CommandDefinition command, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TSixth?, TReturn> map, string splitOn = "Id")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Seven-way async mapping, the largest fixed arity given here.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TReturn>(this IDbConnection cnn, string sql, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TSixth?, TSeventh?, TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandFlags flags = buffered ? CommandFlags.Buffered : CommandFlags.None;
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, flags, cancellationToken);
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Seven-way async mapping on a prepared command.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TReturn>(this IDbConnection cnn, CommandDefinition command, Func<TFirst?, TSecond?, TThird?, TFourth?, TFifth?, TSixth?, TSeventh?, TReturn> map, string splitOn = "Id")
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(command, map, splitOn).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Passes the arguments straight to Dapper's Type[] QueryAsync. No CommandDefinition is
        /// built, so GetCancellationToken is not consulted and the call runs without a request
        /// token.
        /// </summary>
        public static async Task<IEnumerable<TReturn>> QueryWithProfilerAsync<TReturn>(this IDbConnection cnn, string sql, Type[] types, Func<object?[], TReturn> map, object? param = null, IDbTransaction? transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryAsync(sql, types, map, param, transaction, buffered, splitOn, commandTimeout, commandType).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async GridReader with a resolved token. The caller reads the result sets in order and
        /// disposes the reader.
        /// </summary>
        public static async Task<SqlMapper.GridReader> QueryMultipleWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.QueryMultipleAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryMultipleAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async GridReader from a prepared command. The logged time ends when the reader is handed
        /// back.
        /// </summary>
        public static async Task<SqlMapper.GridReader> QueryMultipleWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.QueryMultipleAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "QueryMultipleAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async reader for an IDbConnection. The entry is written before any row is read, and the
        /// caller disposes the returned reader.
        /// </summary>
        public static async Task<IDataReader> ExecuteReaderWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.ExecuteReaderAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReaderAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Returns a DbDataReader, so callers get its async read methods. When the receiver's
        /// static type is DbConnection, C# picks this overload over the IDbConnection one because
        /// its receiver type is more specific.
        /// </summary>
        public static async Task<DbDataReader> ExecuteReaderWithProfilerAsync(this DbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.ExecuteReaderAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReaderAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async reader for a prepared command on an IDbConnection.
        /// </summary>
        public static async Task<IDataReader> ExecuteReaderWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteReaderAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReaderAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// DbDataReader from a prepared command on a DbConnection. It is chosen over the
        /// IDbConnection form in the same way as the string overload.
        /// </summary>
        public static async Task<DbDataReader> ExecuteReaderWithProfilerAsync(this DbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteReaderAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReaderAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async reader with an explicit CommandBehavior passed to Dapper. The behaviour is not
        /// written to the log.
        /// </summary>
        public static async Task<IDataReader> ExecuteReaderWithProfilerAsync(this IDbConnection cnn, CommandDefinition command, CommandBehavior commandBehavior)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteReaderAsync(command, commandBehavior).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReaderAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// DbConnection form of the CommandBehavior overload. It returns a DbDataReader.
        /// </summary>
        public static async Task<DbDataReader> ExecuteReaderWithProfilerAsync(this DbConnection cnn, CommandDefinition command, CommandBehavior commandBehavior)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteReaderAsync(command, commandBehavior).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteReaderAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async untyped scalar. The token is resolved first and placed in the CommandDefinition.
        /// </summary>
        public static async Task<object?> ExecuteScalarWithProfilerAsync(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.ExecuteScalarAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteScalarAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async scalar converted to T. It completes with T?, so a missing value comes back as
        /// default.
        /// </summary>
        public static async Task<T?> ExecuteScalarWithProfilerAsync<T>(this IDbConnection cnn, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, CancellationToken cancellationToken = default)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                cancellationToken = GetCancellationToken(cancellationToken);
                CommandDefinition command = new CommandDefinition(sql, param, transaction, commandTimeout, commandType, CommandFlags.Buffered, cancellationToken);
                return await cnn.ExecuteScalarAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteScalarAsync", sql: sql, param: param, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async untyped scalar on a prepared command.
        /// </summary>
        public static async Task<object?> ExecuteScalarWithProfilerAsync(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteScalarAsync(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteScalarAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Async typed scalar on a prepared command. The entry goes through the type-less writer.
        /// </summary>
        public static async Task<T?> ExecuteScalarWithProfilerAsync<T>(this IDbConnection cnn, CommandDefinition command)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                return await cnn.ExecuteScalarAsync<T>(command).ConfigureAwait(false);
            }
            finally
            {
                stopwatch.Stop();
                WriteExecuteSqlLog(methodName: "ExecuteScalarAsync", sql: command.CommandText, param: command.Parameters, stopwatch: stopwatch);
            }
        }

        /// <summary>
        /// Console.ForegroundColor is process-wide, so saving, changing and restoring it must not
        /// interleave between entries. Both non-generic WriteExecuteSqlLog overloads take this
        /// lock.
        /// </summary>
        static readonly object ConsoleColorLock = new object();

        /// <summary>
        /// Colours the entry by the SQL's leading keyword, compared case-insensitively: SELECT is
        /// green, UPDATE or INSERT is yellow and DELETE is red. SQL beginning with anything else,
        /// such as WITH, EXEC or a space before SELECT, keeps the colour already in force.
        /// </summary>
        static void WriteExecuteSqlLog(string methodName, string sql, object? param = null, Stopwatch? stopwatch = null)
        {
            // Entries from concurrent calls take turns, so one call's save and restore of the
            // global colour cannot interleave with another's.
            lock (ConsoleColorLock)
            {
                // Saves the current colour before changing it. Restoring it after the write leaves
                // later console output in its earlier colour.
                ConsoleColor color = Console.ForegroundColor;
                if (sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                }
                else if (sql.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase) || sql.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                }
                else if (sql.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                }

                // The message is built inside the lock, so the lock is held while the text is
                // formatted as well as while it is written.
                Console.WriteLine(GetLoggingMessage(methodName: methodName, sql: sql, param: param, stopwatch: stopwatch));
                Console.ForegroundColor = color;
            }
        }

        /// <summary>
        /// Uses the same colouring and the same lock as the type-less overload. The only difference
        /// is that type is passed on so the message can begin with a table line.
        /// </summary>
        static void WriteExecuteSqlLog(Type type, string methodName, string sql, object? param = null, Stopwatch? stopwatch = null)
        {
            // Takes the same lock object as the type-less writer, so entries from typed and
            // untyped callers never interleave their colour changes.
            lock (ConsoleColorLock)
            {
                ConsoleColor color = Console.ForegroundColor;
                if (sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                }
                else if (sql.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase) || sql.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                }
                else if (sql.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                }

                Console.WriteLine(GetLoggingMessage(type: type, methodName: methodName, sql: sql, param: param, stopwatch: stopwatch));
                Console.ForegroundColor = color;
            }
        }

        /// <summary>
        /// Lets generic wrappers pass T without typeof. For example, QueryWithProfiler&lt;int&gt;
        /// logs with typeof(int), which gets no table line.
        /// </summary>
        static void WriteExecuteSqlLog<TEntity>(string methodName, string sql, object? param = null, Stopwatch? stopwatch = null)
        {
            WriteExecuteSqlLog(typeof(TEntity), methodName: methodName, sql: sql, param: param, stopwatch: stopwatch);
        }

        /// <summary>
        /// Puts a table line in front of the common message, but only when
        /// type.Implemented&lt;VelraTro.Model.IDataEntity&gt;() is true. For other types, such as
        /// scalars, dynamic rows or plain DTOs, the text equals that of the type-less overload.
        /// </summary>
        static string GetLoggingMessage(Type type, string methodName, string sql, object? param = null, Stopwatch? stopwatch = null)
        {
            // Collects an optional table line followed by the common message.
            var builder = new System.Text.StringBuilder();
            
            if (type.Implemented<VelraTro.Model.IDataEntity>())
            {
                // The table name starts as the CLR type name. For example, an entity class Order
                // with no table attribute is logged as Order.
                string tableName = type.Name;
                // inherit true also finds the attribute on a base class. An attribute with an
                // empty Name is passed over, and the DataAnnotations attribute is tried next.
                var tableAttribute = type.GetCustomAttribute<TableAttribute>(true);
                if (tableAttribute != null && !string.IsNullOrEmpty(tableAttribute.Name))
                {
                    tableName = tableAttribute.Name;
                }
                else
                {
                    // Checked only when the first attribute gave no name. For example,
                    // [System.ComponentModel.DataAnnotations.Schema.Table("t_order")] on Order
                    // yields t_order.
                    var dataAnnotationsTableAttribute = type.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>(true);
                    if (dataAnnotationsTableAttribute != null && !string.IsNullOrEmpty(dataAnnotationsTableAttribute.Name))
                    {
                        tableName = dataAnnotationsTableAttribute.Name;
                    }
                }

                // The table line comes before the method-name line, so a reader of the entry sees
                // the table first.
                builder.AppendLine($"执行表名：{tableName}");
            }

            // The common message is already trimmed. AppendLine adds one newline after it, and the
            // Trim below removes that newline again.
            builder.AppendLine(GetLoggingMessage(methodName: methodName, sql: sql, param: param, stopwatch: stopwatch));

            // Trim drops the trailing newline left by AppendLine, so Console.WriteLine does not
            // print a blank line after the entry.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Generic shortcut to the Type overload. It passes typeof(TEntity) so the entity check and
        /// attribute lookup see the closed type.
        /// </summary>
        static string GetLoggingMessage<TEntity>(string methodName, string sql, object? param = null, Stopwatch? stopwatch = null)
        {
            return GetLoggingMessage(typeof(TEntity), methodName: methodName, sql: sql, param: param, stopwatch: stopwatch);
        }

        /// <summary>
        /// Builds the entry in a fixed order: the method name when not empty, the current time, the
        /// elapsed milliseconds when a stopwatch is given, the SQL text, then the parameters
        /// between dashed rules when there are any.
        /// </summary>
        static string GetLoggingMessage(string methodName, string sql, object? param = null, Stopwatch? stopwatch = null)
        {
            var builder = new System.Text.StringBuilder();
            
            if (!string.IsNullOrEmpty(methodName))
            {
                builder.AppendLine($"方法名称：{methodName}");
            }
            // DateTime.Now is local time taken when the entry is built. That is after the call has
            // finished, not when it started.
            builder.AppendLine($"执行时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            
            if (stopwatch != null)
            {
                // ElapsedMilliseconds is a whole number, cut off rather than rounded. A call
                // taking 0.9 ms logs 0 and one taking 12.7 ms logs 12.
                builder.AppendLine($"执行耗时：{stopwatch.ElapsedMilliseconds}毫秒");
            }
            
            // The SQL is written in full, without the 50-character limit that FormatParameterValue
            // applies to string parameter values.
            builder.AppendLine($"执行SQL：{sql}");

            // A null parameter object, as in a call with no parameters, produces no parameter
            // block or dashed rules at all.
            if (param is not null)
            {
                builder.AppendLine("-----------------------------------------------------------------");
                builder.AppendLine("执行参数：");
                
                // DynamicParameters is tested first because it is handled by name lookup rather
                // than as a key/value sequence or through its properties.
                if (param is DynamicParameters dynamicParams)
                {
                    // Each value is read back through Get<object> by name and then formatted like
                    // any other value.
                    foreach (var name in dynamicParams.ParameterNames)
                    {
                        object? value = dynamicParams.Get<object>(name);
                        // TrimStart removes every leading @, and the string adds one back. Names
                        // given as UserId or as @UserId therefore both print as @UserId.
                        builder.AppendLine($"@{name.TrimStart('@')} = {FormatParameterValue(value, name)}");
                    }
                }
                else if (param is IEnumerable<KeyValuePair<string, object>> keyValuePairs)
                {
                    foreach (var kv in keyValuePairs)
                    {
                        builder.AppendLine($"@{kv.Key.TrimStart('@')} = {FormatParameterValue(kv.Value, kv.Key)}");
                    }
                }
                else
                {
                    // RouteValueDictionary turns a plain or anonymous object's public properties
                    // into key/value pairs. For example, new { Id = 5, Name = "a" } prints @Id = 5
                    // and @Name = 'a'.
                    var parameters = new RouteValueDictionary(param);
                    foreach (var kv in parameters)
                    {
                        builder.AppendLine($"@{kv.Key.TrimStart('@')} = {FormatParameterValue(kv.Value, kv.Key)}");
                    }
                }
                
                // The closing rule matches the opening one, so the parameter block stands apart
                // from the lines around it in the console.
                builder.AppendLine("-----------------------------------------------------------------");
            }

            // Trim removes the newline after the last line, and the callers add their own line
            // break.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Turns one parameter value into display text. null becomes NULL, and a masked name or
        /// string value becomes six asterisks. Other strings are quoted and cut to 50 characters,
        /// and any other value uses its ToString.
        /// </summary>
        static string FormatParameterValue(object? value, string? name = null)
        {
            // Only a real null gives NULL. DBNull.Value is not null, so it reaches the ToString at
            // the end and prints as an empty string.
            if (value == null)
            {
                return "NULL";
            }

            // The parameter name is checked before the value. For example, UserPassword or
            // password_hash is masked whatever its value, including numbers.
            if (name != null && name.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                return "******";
            }

            // Only string values get quotes, the password check on content and the length limit.
            // Numbers and dates skip all three.
            if (value is string strValue)
            {
                // A string whose content holds password in any letter case is masked even under an
                // unrelated name, for example a Note parameter reading "new Password set".
                if (strValue.ToLower().Contains("password"))
                {
                    return "******";
                }
                
                // Strings over 50 characters keep their first 50 and gain an ellipsis inside the
                // quotes. A 60-character value shows 50 characters then ..., while exactly 50
                // characters print whole.
                if (strValue.Length > 50)
                {
                    return $"'{strValue.Substring(0, 50)}...'";
                }
                return $"'{strValue}'";
            }

            // Other values use ToString, so numbers and dates follow the current culture's format.
            // A ToString that returns null prints as an empty string.
            return value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Gives a cancellation token for calls that did not supply one. An explicit non-default
        /// token always wins, and the current request's abort token is the fallback.
        /// </summary>
        static CancellationToken GetCancellationToken(CancellationToken cancellationToken = default)
        {
            // CancellationToken.None is equal to default, so it does not take this branch and a
            // request token may be used in its place.
            if (cancellationToken != default)
            {
                return cancellationToken;
            }

            // Nothing is resolved outside a request: both a missing accessor and a missing
            // HttpContext fall through to the default token.
            var httpContextAccessor = App.GetService<IHttpContextAccessor>();
            if (httpContextAccessor != null && httpContextAccessor.HttpContext != null)
            {
                // RequestAborted is signalled when the client disconnects, so queries run during a
                // dropped request receive a cancelled token.
                return httpContextAccessor.HttpContext.RequestAborted;
            }

            // The default token never signals. Work outside a web request, such as a background
            // job, runs without cancellation unless the caller supplies a token.
            return default;
        }

    }
}
