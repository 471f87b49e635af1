// A caller of the library: its own helper subclass on a SQLite file, a context per scope, and
// App's provider assigned at startup. Each step prints what it returned.
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelraTro;
using VelraTro.DataAccess;
using VelraTro.DataAccess.Dapper;
using VelraTro.Model;

// The file sits next to the program and is deleted first, so each run starts from an empty
// database and the CREATE TABLE below does not meet an existing table. File.Delete does not throw
// when the file is absent.
var file = Path.Combine(AppContext.BaseDirectory, "example.db");
File.Delete(file);

// Context and helper are both scoped, so each scope gets one context and one helper built with
// that same context. The minimum level Error keeps Debug and Information entries, such as logged
// SQL text, off the console.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Error))
    .AddScoped<IDataAccessContext, DataAccessContext>()
    .AddScoped(provider => new NotesDbHelper(file, provider.GetRequiredService<ILogger<BaseDBHelper>>(), provider.GetRequiredService<IDataAccessContext>(), provider));
var root = services.BuildServiceProvider();
// Assigned before any scope is created, so App.GetService resolves from this provider for the
// whole run.
App.RootServices = root;

// await using disposes the scope asynchronously at the end of the block, and with it the scoped
// services the scope created.
await using (var scope = root.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<NotesDbHelper>();
    // The columns mirror Note's simple-type properties, because the statements built from Note
    // name every one of them.
    db.Execute("CREATE TABLE notes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL, IsDel INTEGER NOT NULL DEFAULT 0, " +
        "Cdt TEXT, Cby TEXT, Mdt TEXT, Mby TEXT, Ddt TEXT, Dby TEXT)");

    // Id is INTEGER PRIMARY KEY AUTOINCREMENT and the file is new, so the database assigns the
    // ids, 1 and then 2.
    var first = await db.InsertAsync<long, Note>(new Note { Title = "Buy milk" }, "alice");
    var second = await db.InsertAsync<long, Note>(new Note { Title = "Call Bob" }, "alice");
    Print($"inserted ids {first} and {second}");

    Print("list: " + string.Join(", ", (await db.GetListAsync<Note, Note>(n => !n.IsDel, "Id")).Select(n => n.Title)));

    // With two notes ordered by Id, page 2 of size 1 holds only the second note, while the total
    // still counts both.
    var page = await db.GetPagedAsync<Note, Note>(2, 1, "", "Id");
    Print($"page 2 of size 1: {page.Items.Single().Title} (total {page.TotalCount})");

    // The anonymous object names only the columns to change, and the predicate picks the row by
    // the id returned above.
    Print("updated: " + await db.UpdateAsync<Note>(new { Title = "Buy oat milk" }, n => n.Id == first));
    Print("soft-deleted: " + await db.LogicDeleteAsync<Note>(second, "bob"));
    Print("notes left: " + await db.CountAsync<Note>(n => !n.IsDel));
}

await using (var scope = root.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<NotesDbHelper>();
    // A second scope reads the rows back, so what it prints is what the first scope left stored.
    foreach (var note in db.GetList<Note, Note>(0, "Id", ""))
    {
        Print($"stored: #{note.Id} {note.Title} | IsDel={note.IsDel} Cby={note.Cby} Cdt={note.Cdt:u} Dby={note.Dby} Ddt={note.Ddt:u}");
    }
}

static void Print(string line)
{
    // The previous colour is saved and restored, so output written after this line, such as log
    // entries, keeps its own colour.
    var color = Console.ForegroundColor;
    Console.ForegroundColor = ConsoleColor.Cyan;
    Console.WriteLine($">>> {line}");
    Console.ForegroundColor = color;
}

/// <summary>The caller's helper: every statement of a scope runs on one SQLite connection.</summary>
public class NotesDbHelper : BaseDBHelper
{
    private readonly string _file;

    public NotesDbHelper(string file, ILogger<BaseDBHelper> logger, IDataAccessContext context, IServiceProvider provider)
        : base(logger, context, Dialect.SQLite, provider)
    {
        _file = file;
    }

    protected override IDbConnection CreateConnection() => new SqliteConnection($"Data Source={_file}");
}

[Table("notes")]
public class Note : IDataEntity
{
    public long Id { get; set; }
    public string Title { get; set; }
    public bool IsDel { get; set; }
    public DateTime? Cdt { get; set; }
    public string Cby { get; set; }
    public DateTime? Mdt { get; set; }
    public string Mby { get; set; }
    public DateTime? Ddt { get; set; }
    public string Dby { get; set; }

    public void Clear()
    {
    }
}
