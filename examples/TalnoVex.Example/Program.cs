/*
 * A command-line demo that wires the audit service to an in-memory SQLite database, with user and
 * request values taken from the arguments. It adds one note per text argument, edits the first
 * note and deletes the last when there are several, saving after each step. It then prints every
 * note with its stamps and every audit row.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TalnoVex.Example;
using TalnoVex.Extensions;
using TalnoVex.Models;
using TalnoVex.Services.Contracts;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: TalnoVex.Example <user name> <ip address> <note text> [<note text> ...]");
    // Exit code 2 signals a usage error; a run that reaches the end returns 0.
    return 2;
}

// The in-memory database lives only while this connection stays open. That is why it is opened
// once and shared through UseSqlite(connection); a fresh connection would see an empty database
// without the schema.
using var connection = new SqliteConnection("DataSource=:memory:");
connection.Open();

var services = new ServiceCollection();
services.AddDbContext<ExampleDbContext>(o => o.UseSqlite(connection));
services.AddAutoLog<ExampleDbContext>();
services.AddSingleton<IAutoLogUserProvider>(new ExampleUserProvider(args[0]));
services.AddSingleton<IAutoLogRequestInfoProvider>(new ExampleRequestInfoProvider(args[1]));

using var scope = services.BuildServiceProvider().CreateScope();
var db = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
db.Database.EnsureCreated();

// Because args.Length is at least 3, there is at least one note, so notes[0] exists.
var notes = args.Skip(2).Select(text => new Note { Text = text }).ToList();
db.Notes.AddRange(notes);
await db.SaveChangesAsync();

notes[0].Text += " (changed)";
await db.SaveChangesAsync();

if (notes.Count > 1)
{
    db.Notes.Remove(notes[^1]);
    await db.SaveChangesAsync();
}

// AsNoTracking reads the stored rows instead of the tracked instances.
foreach (var note in db.Notes.AsNoTracking())
{
    Console.WriteLine($"Note {note.Id} \"{note.Text}\" created {Describe(note.CreateInfo)}, updated {Describe(note.UpdateInfo)}");
}

foreach (var item in db.Set<AutoLogItem>().AsNoTracking())
{
    Console.WriteLine($"AutoLog {item.Time:O} {item.EntityState} {item.ModelType} {item.ModelName} #{item.ModelId} by {item.UserInfo?.UserName} from {item.RequestInfo?.IpAddress}");
}

return 0;

// The null-conditional operators print empty values when no provider supplied user or request
// info.
static string Describe(AutoLogInfo info) => $"{info.Time:O} by {info.UserInfo?.UserName} from {info.RequestInfo?.IpAddress}";

namespace TalnoVex.Example
{
    public class ExampleUserProvider(string userName) : IAutoLogUserProvider
    {
        /// <summary>
        /// UserId and UserType are fixed; only the name comes from the command line.
        /// </summary>
        public AutoLogUserInfo? GetUserInfo() => new() { UserId = "1", UserType = "User", UserName = userName };
    }

    public class ExampleRequestInfoProvider(string ipAddress) : IAutoLogRequestInfoProvider
    {
        public AutoLogRequestInfo? GetRequestInfo() => new() { IpAddress = ipAddress };
    }
}
