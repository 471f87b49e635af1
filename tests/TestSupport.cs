using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using VelraTro.DataAccess;
using VelraTro.DataAccess.Dapper;
using VelraTro.Model;
using Xunit;

// The dialect, App's provider and the console are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraTro.DataAccess.Tests
{
    [Table("items")]
    public class Item : IDataEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Qty { get; set; }
        public bool IsDel { get; set; }
        public DateTime? Cdt { get; set; }
        public string Cby { get; set; }
        public DateTime? Mdt { get; set; }
        public string Mby { get; set; }
        public DateTime? CreateTime { get; set; }
        public string CreateBy { get; set; }
        public DateTime? ModifyTime { get; set; }
        public string ModifyBy { get; set; }
        public DateTime? Ddt { get; set; }
        public string Dby { get; set; }

        public void Clear()
        {
        }
    }

    /// <summary>A type with some of Item's columns, as a read's TResult.</summary>
    public class ItemName
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The helper subclass as a caller writes it.</summary>
    public class TestDbHelper : BaseDBHelper
    {
        private readonly string _connectionString;

        public TestDbHelper(string connectionString, IDataAccessContext context, IServiceProvider provider)
            : base(NullLogger<BaseDBHelper>.Instance, context, Dialect.SQLite, provider)
        {
            _connectionString = connectionString;
        }

        public IDataAccessContext DataContext => Context;

        /// <summary>Set before the first statement: the helper then opens a YieldingSqliteConnection.</summary>
        public bool Yielding { get; set; }

        protected override IDbConnection CreateConnection() => Yielding ? new YieldingSqliteConnection(_connectionString) : new SqliteConnection(_connectionString);
    }

    /// <summary>
    /// A SQLite connection whose async open and begin wait before they act, as a networked
    /// provider's do; SQLite's own complete at once.
    /// </summary>
    public class YieldingSqliteConnection : SqliteConnection
    {
        public YieldingSqliteConnection(string connectionString) : base(connectionString)
        {
        }

        public override async Task OpenAsync(CancellationToken cancellationToken)
        {
            await Task.Delay(50, cancellationToken);
            Open();
        }

        protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
        {
            await Task.Delay(50, cancellationToken);
            return BeginTransaction(isolationLevel);
        }
    }

    /// <summary>A fresh database file per test, with the items table.</summary>
    public abstract class DbTest : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), $"velratro-{Guid.NewGuid():N}.db");

        protected DbTest()
        {
            ConnectionString = $"Data Source={_file};Pooling=False";
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE items (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Qty INTEGER NOT NULL DEFAULT 0, IsDel INTEGER NOT NULL DEFAULT 0, " +
                "Cdt TEXT, Cby TEXT, Mdt TEXT, Mby TEXT, CreateTime TEXT, CreateBy TEXT, ModifyTime TEXT, ModifyBy TEXT, Ddt TEXT, Dby TEXT)";
            command.ExecuteNonQuery();
        }

        protected string ConnectionString { get; }

        protected TestDbHelper NewHelper(IServiceProvider provider = null, IDataAccessContext context = null)
        {
            return new TestDbHelper(ConnectionString, context ?? new DataAccessContext(), provider ?? new ServiceCollection().BuildServiceProvider());
        }

        /// <summary>Inserts rows named by the given names with Qty 1, 2, 3, ... and commits them.</summary>
        protected void Seed(params string[] names)
        {
            using var db = NewHelper();
            for (var i = 0; i < names.Length; i++)
            {
                db.Execute("INSERT INTO items (Name, Qty) VALUES (@Name, @Qty)", new { Name = names[i], Qty = i + 1 });
            }
        }

        /// <summary>Reads every row on a connection of its own, outside any transaction.</summary>
        protected List<Item> ReadAll()
        {
            using var connection = new SqliteConnection(ConnectionString);
            return connection.Query<Item>("SELECT * FROM items ORDER BY Id").ToList();
        }

        public void Dispose()
        {
            File.Delete(_file);
        }
    }
}
