/*
 * Runs the Dapper-based helper against a real SQLite file to test raw SQL, its transaction
 * handling, commits the database rejects, overlapping async calls, CAP hand-off, request-abort
 * cancellation and the console log. Each test gets a fresh database from DbTest and builds helpers
 * with NewHelper. ReadAll runs on a separate connection, so it sees only committed rows; this is
 * how the tests tell pending work from committed work. RecordingCapTransaction is registered as a
 * service to count the commits and rollbacks the helper routes through CAP. Tests that change
 * App.RootServices or Console.Out set them back in finally blocks.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;
using DotNetCore.CAP;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.DataAccess.Dapper;
using Xunit;

namespace VelraTro.DataAccess.Tests
{
    /// <summary>
    /// Stands in for a CAP storage provider's transaction: commits or rolls back the database
    /// transaction it is handed, and counts the calls.
    /// </summary>
    public class RecordingCapTransaction : CapTransactionBase
    {
        public RecordingCapTransaction() : base(null)
        {
        }

        /// <summary>
        /// Goes up only after the wrapped commit returns, so a commit that throws is not counted.
        /// </summary>
        public int Commits { get; private set; }

        public int Rollbacks { get; private set; }

        public override void Commit()
        {
            ((DbTransaction)DbTransaction).Commit();
            Commits++;
        }

        public override async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            // Awaited before counting, so Commits only changes once the async commit has finished.
            await ((DbTransaction)DbTransaction).CommitAsync(cancellationToken);
            Commits++;
        }

        public override void Rollback()
        {
            ((DbTransaction)DbTransaction).Rollback();
            Rollbacks++;
        }

        public override async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            // Same rule as Commits: the count goes up only after the rollback returns.
            await ((DbTransaction)DbTransaction).RollbackAsync(cancellationToken);
            Rollbacks++;
        }
    }

    /// <summary>Raw SQL, the unit of work, CAP, request abort and the console log.</summary>
    public class UnitOfWorkTests : DbTest
    {
        /// <summary>
        /// Qty is always 1. Seed gives 1, 2, 3 in order, so a later WHERE Qty = 1 can pick out rows
        /// added by this statement.
        /// </summary>
        private const string Insert = "INSERT INTO items (Name, Qty) VALUES (@Name, 1)";

        [Fact]
        public async Task SoftDeleteByIdFinishesAndStampsTheRow()
        {
            Seed("a");
            using (var db = NewHelper())
            {
                // The soft delete is raced against a five-second delay, so a hang fails
                // Assert.Same instead of stalling the run.
                var task = db.LogicDeleteAsync<Item>(1, "ann");
                Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
                Assert.True(await task);
            }

            // Read after the using block, because the stamped row is committed only when the
            // helper is disposed.
            var row = ReadAll().Single();
            Assert.True(row.IsDel);
            Assert.Equal("ann", row.Dby);
            Assert.NotNull(row.Ddt);
        }

        [Fact]
        public async Task CommitRunsTheActionAfterCommittingAndDisposalDoesNotCommitAgain()
        {
            // Not in a using block, so that Dispose can be called at a chosen point.
            var db = NewHelper();
            db.Execute(Insert, new { Name = "a" });
            var seen = -1;
            // The action reads on its own connection and sees one row, which shows it runs after
            // the commit is done.
            db.Commit(() => seen = ReadAll().Count);
            Assert.Equal(1, seen);

            // This row goes in after the commit, and only Dispose can commit it. The final check
            // needs both a and b.
            db.Execute(Insert, new { Name = "b" });
            db.Dispose();
            Assert.True(db.IsDisposed);

            var asyncDb = NewHelper();
            await asyncDb.ExecuteAsync(Insert, new { Name = "c" });
            await asyncDb.CommitAsync();
            await asyncDb.ExecuteAsync(Insert, new { Name = "d" });
            await asyncDb.DisposeAsync();
            Assert.True(asyncDb.IsDisposed);

            Assert.Equal(new[] { "a", "b", "c", "d" }, ReadAll().Select(i => i.Name));
        }

        [Fact]
        public async Task RawSqlAndItsAsyncForms()
        {
            Seed("a", "b");
            using var db = NewHelper();

            // The two seeded rows go from Qty 1 and 2 to 11 and 12. The Min = 10 query then
            // returns a and b, and the inserted c (Qty 1) is the only row at Qty 1.
            Assert.Equal(2, db.Execute("UPDATE items SET Qty = Qty + 10"));
            Assert.Equal(1, await db.ExecuteAsync(Insert, new { Name = "c" }));
            Assert.Equal(new[] { "a", "b" }, db.Query<Item>("SELECT * FROM items WHERE Qty > @Min ORDER BY Id", new { Min = 10 }).Select(i => i.Name));
            Assert.Equal(new[] { "c" }, (await db.QueryAsync<ItemName>("SELECT Id, Name FROM items WHERE Qty = 1")).Select(i => i.Name));
            // b was seeded with Qty 2, and the update made it 12.
            Assert.Equal(12, db.Get<int>("SELECT Qty FROM items WHERE Name = @Name", new { Name = "b" }));
            Assert.Equal("a", (await db.GetAsync<Item>("SELECT * FROM items ORDER BY Id")).Name);
            // The three rows have Qty 11, 12 and 1. All are above 0.
            Assert.Equal(3, await db.CountAsync("SELECT COUNT(*) FROM items WHERE Qty > @Min", new { Min = 0 }));

            using (var grid = db.QueryMultiple("SELECT Name FROM items ORDER BY Id; SELECT COUNT(*) FROM items"))
            {
                // Each result set of the grid must be read in statement order.
                Assert.Equal(new[] { "a", "b", "c" }, grid.Read<string>());
                Assert.Equal(3, grid.ReadSingle<int>());
            }
            using (var grid = await db.QueryMultipleAsync("SELECT MAX(Qty) FROM items; SELECT Name FROM items WHERE Qty = 1"))
            {
                // MAX(Qty) is b's 12, and c is the only row left at Qty 1.
                Assert.Equal(12, await grid.ReadSingleAsync<int>());
                Assert.Equal("c", await grid.ReadSingleAsync<string>());
            }
        }

        [Fact]
        public void WorkIsCommittedOnDisposeAndSeenByTheNextHelper()
        {
            var db = NewHelper();
            db.Execute(Insert, new { Name = "a" });
            // Still empty: the insert is in the helper's open transaction, which ReadAll's
            // connection cannot see.
            Assert.Empty(ReadAll());
            db.Dispose();

            Assert.Single(ReadAll());
        }

        [Fact]
        public async Task ARecordedExceptionRollsBackUnlessItIsNotRollBack()
        {
            using (var db = NewHelper())
            {
                db.Execute(Insert, new { Name = "lost" });
                // An exception recorded on the context makes disposal roll back, so "lost" never
                // reaches the table.
                db.DataContext.Exception = new InvalidOperationException("failed");
            }
            await using (var db = NewHelper())
            {
                await db.ExecuteAsync(Insert, new { Name = "lost too" });
                db.DataContext.Exception = new InvalidOperationException("failed");
            }
            using (var db = NewHelper())
            {
                db.Execute(Insert, new { Name = "kept" });
                // A NotRollBackException still lets disposal commit, so "kept" is the one row that
                // survives.
                db.DataContext.Exception = new NotRollBackException("handled");
            }
            using (var db = NewHelper())
            {
                db.Execute(Insert, new { Name = "rolled back" });
                // The later Commit does not bring back work that was already rolled back.
                db.RollBack();
                db.Commit();
            }

            Assert.Equal(new[] { "kept" }, ReadAll().Select(i => i.Name));
        }

        [Fact]
        public async Task ARejectedCommitIsThrownAndDisposalStillClosesTheConnection()
        {
            // A deferred foreign key is checked at COMMIT, so the database rejects the commit itself.
            using (var connection = new SqliteConnection(ConnectionString))
            {
                // Made on a plain connection. The helpers below add Foreign Keys=True, so only
                // they enforce the reference.
                connection.Execute("CREATE TABLE tags (Id INTEGER PRIMARY KEY, ItemId INTEGER REFERENCES items (Id) DEFERRABLE INITIALLY DEFERRED)");
            }
            const string orphan = "INSERT INTO tags (ItemId) VALUES (99)";
            TestDbHelper NewCheckedHelper() => new TestDbHelper(ConnectionString + ";Foreign Keys=True", new DataAccessContext(), new ServiceCollection().BuildServiceProvider());

            var db = NewCheckedHelper();
            // Accepted now because the constraint is deferred. It fails only at COMMIT.
            db.Execute(orphan);
            Assert.Throws<SqliteException>(() => db.Commit());
            // The transaction is still pending after the failed commit, so Dispose tries again and
            // throws as well. The next line checks that the connection is closed anyway.
            Assert.Throws<SqliteException>(() => db.Dispose());
            Assert.Equal(ConnectionState.Closed, db.Connection.State);

            var asyncDb = NewCheckedHelper();
            await asyncDb.ExecuteAsync(orphan);
            await Assert.ThrowsAsync<SqliteException>(() => asyncDb.CommitAsync());
            await Assert.ThrowsAsync<SqliteException>(async () => await asyncDb.DisposeAsync());
            Assert.Equal(ConnectionState.Closed, asyncDb.Connection.State);
        }

        [Fact]
        public async Task ConcurrentAsyncCallsOnOneHelperOpenAndBeginOnce()
        {
            Seed("a");
            await using var db = NewHelper();
            // Set before any statement. Both counts then overlap during the 50 ms waits in open
            // and begin, and each must still see the one seeded row.
            db.Yielding = true;

            Assert.Equal(new[] { 1, 1 }, await Task.WhenAll(db.CountAsync<Item>(""), db.CountAsync<Item>("")));
        }

        [Fact]
        public void WithoutUseTransactionEachStatementStandsAlone()
        {
            using var db = NewHelper(context: new DataAccessContext { UseTransaction = false });
            db.Execute(Insert, new { Name = "a" });

            // No transaction is made, so ReadAll sees the row while the helper is still alive.
            Assert.Null(db.Transaction);
            Assert.Single(ReadAll());
        }

        [Fact]
        public async Task ARegisteredCapTransactionCarriesCommitAndRollback()
        {
            var cap = new RecordingCapTransaction();
            var provider = new ServiceCollection().AddSingleton<CapTransactionBase>(cap).BuildServiceProvider();

            using (var db = NewHelper(provider))
            {
                db.Execute(Insert, new { Name = "a" });
                // The helper's transaction is the one handed to CAP, so CAP's Commit and Rollback
                // act on this work.
                Assert.Same(db.Transaction, cap.DbTransaction);
            }
            // Disposal committed through CAP exactly once.
            Assert.Equal((1, 0), (cap.Commits, cap.Rollbacks));

            await using (var db = NewHelper(provider))
            {
                await db.ExecuteAsync(Insert, new { Name = "b" });
                // Goes through CAP's RollbackAsync. After it, disposal commits nothing, so only
                // "a" is left.
                await db.RollBackAsync();
            }
            Assert.Equal((1, 1), (cap.Commits, cap.Rollbacks));
            Assert.Equal(new[] { "a" }, ReadAll().Select(i => i.Name));
        }

        [Fact]
        public async Task AnAbortedRequestCancelsAsyncCallsUnlessATokenIsGiven()
        {
            using var aborted = new CancellationTokenSource();
            // Cancelled in advance, so any call that picks up RequestAborted fails at once.
            aborted.Cancel();
            var provider = new ServiceCollection()
                .AddSingleton<IHttpContextAccessor>(new HttpContextAccessor { HttpContext = new DefaultHttpContext { RequestAborted = aborted.Token } })
                .BuildServiceProvider();
            // Makes the provider reachable process-wide, which the bare-connection profiler calls
            // below rely on. The finally block resets it so later tests see no aborted request.
            App.RootServices = provider;
            try
            {
                await using (var db = NewHelper(provider))
                {
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => db.CountAsync<Item>(""));
                    // A token passed in replaces the aborted one. The count is 0 because this test
                    // seeds no rows.
                    Assert.Equal(0, await db.CountAsync<Item>("", null, new CancellationTokenSource().Token));
                }

                using var connection = new SqliteConnection(ConnectionString);
                connection.Open();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connection.ExecuteWithProfilerAsync(Insert, new { Name = "a" }));
                // With its own token the insert runs and reports one affected row.
                Assert.Equal(1, await connection.ExecuteWithProfilerAsync(Insert, new { Name = "a" }, cancellationToken: new CancellationTokenSource().Token));
            }
            finally
            {
                App.RootServices = null;
            }
        }

        [Fact]
        public async Task TheConsoleLogNamesTheStatementAndMasksOrCutsValues()
        {
            Seed("a");
            var console = Console.Out;
            var log = new StringWriter();
            // All console output goes to the StringWriter until the finally block restores the
            // saved writer.
            Console.SetOut(log);
            try
            {
                using var db = NewHelper();
                // Three parameters for the log checks. Name is quoted, UserPassword is masked, and
                // the 60-character Note is cut to 50 characters plus "...".
                db.Query<Item>("SELECT * FROM items WHERE Name = @Name OR Cby = @UserPassword OR Mby = @Note", new { Name = "a", UserPassword = "secret", Note = new string('n', 60) }).ToList();
                var entity = log.ToString();
                // The buffer is cleared so the second query's log can be checked on its own.
                log.GetStringBuilder().Clear();
                db.Query<ItemName>("SELECT Id, Name FROM items").ToList();
                var plain = log.ToString();

                Assert.Contains("方法名称：Query", entity);
                Assert.Contains("执行SQL：SELECT * FROM items WHERE Name = @Name", entity);
                Assert.Contains("@Name = 'a'", entity);
                Assert.Contains("@UserPassword = ******", entity);
                Assert.Contains($"@Note = '{new string('n', 50)}...'", entity);
                // Only the Item query's log starts with a table-name line naming items. The
                // ItemName query's log has none.
                Assert.StartsWith("执行表名：items", entity);
                Assert.Contains("执行SQL：SELECT Id, Name FROM items", plain);
                Assert.DoesNotContain("执行表名", plain);

                // An async call is timed and logged once its statement has run: here after the open.
                log.GetStringBuilder().Clear();
                using var closed = new YieldingSqliteConnection(ConnectionString);
                // The connection starts closed, so the helper must open it, and
                // YieldingSqliteConnection's open waits 50 ms first.
                await closed.ExecuteWithProfilerAsync("SELECT COUNT(*) FROM items");
                // The threshold is 40 rather than 50, which leaves room for timer coarseness.
                // Passing it shows the logged time includes the open. The full log is used as the
                // failure message.
                Assert.True(int.Parse(Regex.Match(log.ToString(), @"执行耗时：(\d+)毫秒").Groups[1].Value) >= 40, log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
