/*
 * Turns expression predicates into a parameterised WHERE clause and wraps that clause in SELECT,
 * COUNT, EXISTS, UPDATE or DELETE statements built by SimpleCRUD. Each public method creates a
 * fresh DynamicParameters, lets Where fill it while it walks the tree, and hands that same object
 * to the command, so placeholder names and values stay in step. Table, key, column names and
 * quoting come from SimpleCRUD and follow the dialect chosen there. Every statement runs through
 * the *WithProfiler extension methods on the connection.
 */
using System.Data;
using System.Linq.Expressions;
using Dapper;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace VelraTro.DataAccess.Dapper
{
    /// <summary>
    /// Reads, counts, updates and deletes with conditions given as expression predicates, which
    /// are translated to a WHERE clause whose values are all parameters. Table, key, columns and
    /// dialect follow SimpleCRUD's rules; every statement runs through the *WithProfiler wrappers.
    /// </summary>
    public static class DommelMapper
    {
        /// <summary>
        /// Only these six node types become SQL comparisons. Any other binary node, such as Add,
        /// Coalesce or the non-short-circuit And and Or, is not a bool column either, so Translate
        /// throws NotSupportedException for it.
        /// </summary>
        private static readonly Dictionary<ExpressionType, string> Comparisons = new()
        {
            [ExpressionType.Equal] = "=",
            [ExpressionType.NotEqual] = "<>",
            [ExpressionType.LessThan] = "<",
            [ExpressionType.LessThanOrEqual] = "<=",
            [ExpressionType.GreaterThan] = ">",
            [ExpressionType.GreaterThanOrEqual] = ">=",
        };

        /// <summary>
        /// The table name as the SQL uses it, quoted for the dialect.
        /// </summary>
        public static string GetTable(IDbConnection connection, Type type)
        {
            // The name depends on the type alone, quoted for the dialect chosen through
            // SimpleCRUD.SetDialect.
            return SimpleCRUD.GetTableName(type);
        }

        /// <summary>
        /// A size above 0 adds LIMIT. The offset -1 adds no OFFSET and no default ordering, so
        /// without orderby the row order is left to the database. buffered false lets the rows
        /// stream as the caller enumerates them.
        /// </summary>
        public static IEnumerable<TResult> Select<TEntity, TResult>(IDbConnection connection, int size, Expression<Func<TEntity, bool>> predicate, string orderby, bool buffered, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            return connection.QueryWithProfiler<TResult>(SimpleCRUD.SelectCommand<TEntity>(Where(predicate, parameters), parameters, size, orderby, -1, transaction, null, logger, default, buffered));
        }

        public static IEnumerable<TResult> Select<TEntity, TResult>(IDbConnection connection, int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby, bool buffered, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // The offset counts the rows of earlier pages: page 3 of size 20 skips 40 rows.
            // Because the offset is 0 or more, SelectCommand orders by the key when orderby is
            // empty. A pageIndex below 1 gives a negative offset, which SelectCommand treats as no
            // OFFSET.
            return connection.QueryWithProfiler<TResult>(SimpleCRUD.SelectCommand<TEntity>(Where(predicate, parameters), parameters, pageSize, orderby, (pageIndex - 1) * pageSize, transaction, null, logger, default, buffered));
        }

        public static Task<IEnumerable<TResult>> SelectAsync<TEntity, TResult>(IDbConnection connection, int size, Expression<Func<TEntity, bool>> predicate, string orderby, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            // SelectCommand's buffered default of true applies here, as the async overloads take
            // no buffered argument.
            return connection.QueryWithProfilerAsync<TResult>(SimpleCRUD.SelectCommand<TEntity>(Where(predicate, parameters), parameters, size, orderby, -1, transaction, null, logger, cancellationToken));
        }

        public static Task<IEnumerable<TResult>> SelectAsync<TEntity, TResult>(IDbConnection connection, int pageIndex, int pageSize, Expression<Func<TEntity, bool>> predicate, string orderby, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return connection.QueryWithProfilerAsync<TResult>(SimpleCRUD.SelectCommand<TEntity>(Where(predicate, parameters), parameters, pageSize, orderby, (pageIndex - 1) * pageSize, transaction, null, logger, cancellationToken));
        }

        public static TResult FirstOrDefault<TEntity, TResult>(IDbConnection connection, Expression<Func<TEntity, bool>> predicate, string orderby, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // Size 1 adds LIMIT 1. With offset -1 no order is forced, so without orderby the row
            // returned is the one the database yields first; no row gives default(TResult).
            return connection.QueryFirstOrDefaultWithProfiler<TResult>(SimpleCRUD.SelectCommand<TEntity>(Where(predicate, parameters), parameters, 1, orderby, -1, transaction, null, logger, default));
        }

        public static Task<TResult> FirstOrDefaultAsync<TEntity, TResult>(IDbConnection connection, Expression<Func<TEntity, bool>> predicate, string orderby, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return connection.QueryFirstOrDefaultWithProfilerAsync<TResult>(SimpleCRUD.SelectCommand<TEntity>(Where(predicate, parameters), parameters, 1, orderby, -1, transaction, null, logger, cancellationToken));
        }

        public static int Count<T>(IDbConnection connection, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // The WHERE text and its filled parameters go to SimpleCRUD's string overload, which
            // copies them through Parameters. A null predicate gives an empty clause and counts
            // every row.
            return SimpleCRUD.RecordCount<T>(connection, Where(predicate, parameters), parameters, transaction, null, logger);
        }

        public static Task<int> CountAsync<T>(IDbConnection connection, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return SimpleCRUD.RecordCountAsync<T>(connection, Where(predicate, parameters), parameters, transaction, null, logger, cancellationToken);
        }

        public static bool Exists<T>(IDbConnection connection, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // Same path as Count, but the statement is SELECT EXISTS over the filtered rows and
            // the scalar comes back as a bool.
            return SimpleCRUD.Exists<T>(connection, Where(predicate, parameters), parameters, transaction, null, logger);
        }

        public static Task<bool> ExistsAsync<T>(IDbConnection connection, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return SimpleCRUD.ExistsAsync<T>(connection, Where(predicate, parameters), parameters, transaction, null, logger, cancellationToken);
        }

        /// <summary>
        /// Sets the first object's properties on the rows whose columns equal the second's.
        /// </summary>
        public static bool Update<T>(IDbConnection connection, object updateParameters, object whereConditions, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // The prefix w_ keeps the condition's names apart from the set_ names UpdateCommand
            // adds. Updating Title where Title equals a value binds @set_Title and @w_Title. The
            // result is true when at least one row changed.
            return connection.ExecuteWithProfiler(UpdateCommand<T>(updateParameters, SimpleCRUD.BuildWhere(whereConditions, parameters, "w_"), parameters, transaction, logger, default)) > 0;
        }

        public static bool Update<T>(IDbConnection connection, object updateParameters, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // Where runs first and adds p0, p1 and so on. UpdateCommand then adds the set_ values.
            // For new { Title = "x" } with n => n.Id == 5 this gives UPDATE "notes" SET "Title" =
            // @set_Title WHERE "Id" = @p0. A null predicate updates every row.
            return connection.ExecuteWithProfiler(UpdateCommand<T>(updateParameters, Where(predicate, parameters), parameters, transaction, logger, default)) > 0;
        }

        public static async Task<bool> UpdateAsync<T>(IDbConnection connection, object updateParameters, object whereConditions, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return await connection.ExecuteWithProfilerAsync(UpdateCommand<T>(updateParameters, SimpleCRUD.BuildWhere(whereConditions, parameters, "w_"), parameters, transaction, logger, cancellationToken)).ConfigureAwait(false) > 0;
        }

        public static async Task<bool> UpdateAsync<T>(IDbConnection connection, object updateParameters, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            return await connection.ExecuteWithProfilerAsync(UpdateCommand<T>(updateParameters, Where(predicate, parameters), parameters, transaction, logger, cancellationToken)).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Writes every column but the key, by key.
        /// </summary>
        public static bool Update<T>(IDbConnection connection, T entity, IDbTransaction transaction, ILogger logger)
        {
            // The entity itself is the parameter object, so Dapper binds each @Name from the
            // property of that name.
            return connection.ExecuteWithProfiler(EntityUpdateCommand(entity, transaction, logger, default)) > 0;
        }

        public static async Task<bool> UpdateAsync<T>(IDbConnection connection, T entity, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            return await connection.ExecuteWithProfilerAsync(EntityUpdateCommand(entity, transaction, logger, cancellationToken)).ConfigureAwait(false) > 0;
        }

        public static bool Delete<T>(IDbConnection connection, T entity, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // Only the key value is read from the entity; the other properties play no part in the
            // DELETE.
            var condition = SimpleCRUD.KeyCondition(typeof(T), SimpleCRUD.GetKey(typeof(T)).GetValue(entity), parameters);
            return connection.ExecuteWithProfiler(SimpleCRUD.DeleteCommand<T>(condition, parameters, transaction, null, logger, default)) > 0;
        }

        public static async Task<bool> DeleteAsync<T>(IDbConnection connection, T entity, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            var condition = SimpleCRUD.KeyCondition(typeof(T), SimpleCRUD.GetKey(typeof(T)).GetValue(entity), parameters);
            return await connection.ExecuteWithProfilerAsync(SimpleCRUD.DeleteCommand<T>(condition, parameters, transaction, null, logger, cancellationToken)).ConfigureAwait(false) > 0;
        }

        public static int DeleteMultiple<T>(IDbConnection connection, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger)
        {
            var parameters = new DynamicParameters();
            // Returns the number of rows deleted. A null predicate gives no WHERE, and every row
            // of the table is deleted.
            return connection.ExecuteWithProfiler(SimpleCRUD.DeleteCommand<T>(Where(predicate, parameters), parameters, transaction, null, logger, default));
        }

        public static async Task<bool> DeleteMultipleAsync<T>(IDbConnection connection, Expression<Func<T, bool>> predicate, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var parameters = new DynamicParameters();
            // Unlike the synchronous twin, this reports only whether any row was deleted.
            return await connection.ExecuteWithProfilerAsync(SimpleCRUD.DeleteCommand<T>(Where(predicate, parameters), parameters, transaction, null, logger, cancellationToken)).ConfigureAwait(false) > 0;
        }

        private static CommandDefinition UpdateCommand<T>(object updateParameters, string conditions, DynamicParameters parameters, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            // RouteValueDictionary reads the object's public properties, or the entries of a
            // string-keyed dictionary, into name and value pairs.
            var values = new RouteValueDictionary(updateParameters);
            foreach (var pair in values)
            {
                parameters.Add("set_" + pair.Key, pair.Value);
            }
            // Column names are quoted for the dialect, while the parameter names stay bare, as in
            // "Title" = @set_Title.
            var sets = string.Join(", ", values.Keys.Select(name => $"{SimpleCRUD.Quote(name)} = @set_{name}"));
            // TrimEnd drops the trailing space left by empty conditions, in which case the UPDATE
            // applies to every row.
            return SimpleCRUD.Command($"UPDATE {SimpleCRUD.GetTableName(typeof(T))} SET {sets} {conditions}".TrimEnd(), parameters, transaction, null, logger, cancellationToken);
        }

        private static CommandDefinition EntityUpdateCommand<T>(T entity, IDbTransaction transaction, ILogger logger, CancellationToken cancellationToken)
        {
            var key = SimpleCRUD.GetKey(typeof(T)).Name;
            // The key is left out of SET and used only in WHERE. GetColumns limits the list to
            // simple-type properties, so every other column is overwritten with the entity's
            // current values.
            var sets = string.Join(", ", SimpleCRUD.GetColumns(typeof(T)).Where(p => p.Name != key).Select(p => $"{SimpleCRUD.Quote(p.Name)} = @{p.Name}"));
            return SimpleCRUD.Command($"UPDATE {SimpleCRUD.GetTableName(typeof(T))} SET {sets} WHERE {SimpleCRUD.Quote(key)} = @{key}", entity, transaction, null, logger, cancellationToken);
        }

        #region Predicate translation

        /// <summary>
        /// "WHERE ..." for the predicate, or empty for a null predicate, which reads every row.
        /// </summary>
        private static string Where<T>(Expression<Func<T, bool>> predicate, DynamicParameters parameters)
        {
            // Only the body is translated. The lambda's parameter matters only as the owner of the
            // properties that become columns.
            return predicate == null ? string.Empty : "WHERE " + Translate(predicate.Body, parameters);
        }

        /// <summary>
        /// Each AND, OR and NOT is put in parentheses, so the SQL keeps the tree's precedence.
        /// </summary>
        private static string Translate(Expression node, DynamicParameters parameters)
        {
            // The left side is translated before the right, so parameter numbers follow the source
            // order. n => n.A == 1 && (n.B == 2 || n.C) gives ("A" = @p0 AND ("B" = @p1 OR "C" =
            // @p2)), with p2 set to true.
            if (node is BinaryExpression logical && node.NodeType is ExpressionType.AndAlso or ExpressionType.OrElse)
            {
                var op = node.NodeType == ExpressionType.AndAlso ? "AND" : "OR";
                return $"({Translate(logical.Left, parameters)} {op} {Translate(logical.Right, parameters)})";
            }

            // !n.IsDel becomes NOT ("IsDel" = @p0), with p0 set to true.
            if (node is UnaryExpression { NodeType: ExpressionType.Not } not)
                return $"NOT ({Translate(not.Operand, parameters)})";

            if (node is BinaryExpression comparison && Comparisons.TryGetValue(node.NodeType, out var comparer))
            {
                // Each side is either a plain property of the entity or a value that does not read
                // it. n.Title.Length reads the entity through another member, so it throws.
                var left = Operand(comparison.Left);
                var right = Operand(comparison.Right);
                // Comparing with null becomes IS NULL or IS NOT NULL, as "= NULL" matches nothing.
                if (comparison.NodeType is ExpressionType.Equal or ExpressionType.NotEqual && (left is (null, null) || right is (null, null)))
                {
                    // A column keeps its name with a null value, so only an evaluated value
                    // matches (null, null). A captured variable that holds null therefore also
                    // gives IS NULL, not a parameter.
                    var operand = right is (null, null) ? left : right;
                    return $"{Sql(operand, parameters)} IS {(comparison.NodeType == ExpressionType.Equal ? "" : "NOT ")}NULL";
                }
                // A column may stand on either side: 5 < n.Id gives @p0 < "Id".
                return $"{Sql(left, parameters)} {comparer} {Sql(right, parameters)}";
            }

            // A bool property on its own is true when its column is.
            if (Column(node) is string column)
                return $"{column} = {Parameter(true, parameters)}";

            // Method calls such as string or collection methods, and any other node type, end
            // here.
            throw new NotSupportedException($"The predicate part {node} cannot be translated to SQL.");
        }

        /// <summary>
        /// A property of the entity gives its column; a value that does not depend on the entity
        /// (a constant, a captured variable or a member of one) is evaluated once, here.
        /// </summary>
        private static (string Column, object Value) Operand(Expression node)
        {
            // Checked before evaluation, so a property of the entity is never evaluated as a
            // value.
            if (Column(node) is string column)
                return (column, null);
            // A value that reads no lambda parameter is computed now, once per translation, and
            // its result is bound as a parameter.
            if (!ParameterFinder.Uses(node))
                return (null, Evaluate(node));
            throw new NotSupportedException($"The predicate part {node} cannot be translated to SQL.");
        }

        /// <summary>
        /// The column, or the value as a parameter.
        /// </summary>
        private static string Sql((string Column, object Value) operand, DynamicParameters parameters)
        {
            // A column operand always carries a null value, so ?? picks the column when there is
            // one.
            return operand.Column ?? Parameter(operand.Value, parameters);
        }

        private static string Column(Expression node)
        {
            // Strips the casts the compiler inserts around nullable or enum properties, so
            // (int?)n.Count still yields the column "Count".
            while (node is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } convert)
                node = convert.Operand;
            // Only a member read directly off the lambda parameter counts; n.Owner.Name does not.
            // The member's name is quoted as is, without checking that it is a mapped column.
            return node is MemberExpression { Expression: ParameterExpression } member ? SimpleCRUD.Quote(member.Member.Name) : null;
        }

        private static object Evaluate(Expression node)
        {
            // A captured local reaches this point as a member of a closure constant, so it is
            // compiled into a small lambda and invoked.
            return node is ConstantExpression constant ? constant.Value : Expression.Lambda(node).Compile().DynamicInvoke();
        }

        private static string Parameter(object value, DynamicParameters parameters)
        {
            // Names come from the number of parameters already in the set: the first call adds p0,
            // the next p1.
            var name = "p" + parameters.ParameterNames.Count();
            parameters.Add(name, value);
            return "@" + name;
        }

        /// <summary>
        /// Tells whether an expression reads the predicate's parameter.
        /// </summary>
        private sealed class ParameterFinder : ExpressionVisitor
        {
            /// <summary>
            /// Set by any parameter expression met during the walk.
            /// </summary>
            private bool _found;

            public static bool Uses(Expression node)
            {
                var finder = new ParameterFinder();
                finder.Visit(node);
                return finder._found;
            }

            /// <summary>
            /// Any parameter counts, including that of a nested lambda such as items.Any(x =&gt; x
            /// &gt; 0), so such a value is treated as reading the entity and Operand throws.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node)
            {
                _found = true;
                return node;
            }
        }

        #endregion
    }
}
