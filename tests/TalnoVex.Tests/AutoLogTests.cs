using BrivonorDbContextLibrary;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TalnoVex.Example;
using TalnoVex.Extensions;
using TalnoVex.Models;
using TalnoVex.Models.Contracts;
using TalnoVex.Services;
using TalnoVex.Services.Contracts;

namespace TalnoVex.Tests;

public class AutoLogTests
{
    /// <summary>
    /// The composite key (A, B) implements only the marker interface, so it carries no create or
    /// update info.
    /// </summary>
    public class Pair : IHasAutoLog
    {
        public int A { get; set; }
        public int B { get; set; }
    }

    /// <summary>
    /// Only produces entries for a composite-key entity. Entry on a new Pair needs just the model,
    /// so this context never creates a schema.
    /// </summary>
    class PairDbContext : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite("DataSource=:memory:");
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Pair>().HasKey(p => new { p.A, p.B });
    }

    readonly IServiceScope scope;
    ExampleDbContext Db => scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
    AutoLogService Service => scope.ServiceProvider.GetRequiredService<AutoLogService>();

    public AutoLogTests() => scope = NewScope(true, false);

    /// <summary>
    /// With providers false, no user or request provider is registered; proxies turns on
    /// lazy-loading proxies. The connection is opened and kept undisposed so the in-memory database
    /// outlives the context.
    /// </summary>
    static IServiceScope NewScope(bool providers, bool proxies)
    {
        var connection = new SqliteConnection("DataSource=:memory:");
        connection.Open();
        var services = new ServiceCollection();
        services.AddDbContext<ExampleDbContext>(o =>
        {
            o.UseSqlite(connection);
            if (proxies) o.UseLazyLoadingProxies();
        });
        services.AddAutoLog<ExampleDbContext>();
        if (providers)
        {
            services.AddSingleton<IAutoLogUserProvider>(new ExampleUserProvider("alice"));
            services.AddSingleton<IAutoLogRequestInfoProvider>(new ExampleRequestInfoProvider("127.0.0.1"));
        }
        var scope = services.BuildServiceProvider().CreateScope();
        scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureCreated();
        return scope;
    }

    /// <summary>
    /// Relies on the overridden SaveChangesAsync to stamp the note.
    /// </summary>
    static async Task<Note> SaveNote(ExampleDbContext db)
    {
        var note = new Note { Text = "a" };
        db.Notes.Add(note);
        await db.SaveChangesAsync();
        return note;
    }

    [Fact]
    public void AddAutoLog_RegistersDbContextOnceAndService()
    {
        var services = new ServiceCollection();
        services.AddDbContext<ExampleDbContext>(o => o.UseSqlite("DataSource=:memory:"));
        services.AddAutoLog<ExampleDbContext>();
        services.AddAutoLog<ExampleDbContext>();

        // Calling AddAutoLog twice must still leave exactly one IDbContext registration, and it
        // must resolve to the concrete context.
        Assert.Single(services, s => s.ServiceType == typeof(IDbContext));
        using var scope = services.BuildServiceProvider().CreateScope();
        Assert.IsType<ExampleDbContext>(scope.ServiceProvider.GetRequiredService<IDbContext>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<AutoLogService>());

        var plain = new ServiceCollection();
        // The non-generic overload registers only the service, with no IDbContext.
        plain.AddAutoLog();
        Assert.Contains(plain, s => s.ServiceType == typeof(AutoLogService));
        Assert.DoesNotContain(plain, s => s.ServiceType == typeof(IDbContext));
    }

    [Fact]
    public async Task ConfigureAutoLog_MapsAutoLogsTableAndKeepsOwnedInfo()
    {
        var columns = Db.Model.GetRelationalModel().FindTable("AutoLogs", null)!.Columns.Select(c => c.Name).ToHashSet();
        Assert.Subset(columns, new HashSet<string> { "UserId", "UserType", "UserName", "IpAddress" });
        foreach (var info in new[] { "CreateInfo", "UpdateInfo" })
        {
            var infoType = Db.Model.FindEntityType(typeof(Note))!.FindNavigation(info)!.TargetEntityType;
            // Each owned info's user and request parts must be required dependents.
            Assert.True(infoType.FindNavigation("UserInfo")!.ForeignKey.IsRequiredDependent && infoType.FindNavigation("RequestInfo")!.ForeignKey.IsRequiredDependent);
        }

        var id = (await SaveNote(Db)).Id;
        // A second scope gives a new context, so the note is read back from the database rather
        // than from the first context's tracker.
        using var other = scope.ServiceProvider.CreateScope();
        var loaded = other.ServiceProvider.GetRequiredService<ExampleDbContext>().Notes.Single(n => n.Id == id);
        Assert.Equal(("alice", "127.0.0.1"), (loaded.CreateInfo.UserInfo!.UserName, loaded.UpdateInfo.RequestInfo!.IpAddress));
    }

    [Fact]
    public async Task GetAutoLogItem_BuildsRowFromEntryAndProviders()
    {
        var note = await SaveNote(Db);
        note.Text = "b";

        // The change is not saved, so the entry is still Modified when the item is built. ModelId
        // is the key rendered as a string.
        var item = await Service.GetAutoLogItem(Db, Db.Entry(note));

        Assert.Equal(("Modified", "TalnoVex.Example.Note", "Note", note.Id.ToString()), (item!.EntityState, item.ModelType, item.ModelName, item.ModelId));
        Assert.Equal(("1", "User", "alice", "127.0.0.1"), (item.UserInfo!.UserId, item.UserInfo.UserType, item.UserInfo.UserName, item.RequestInfo!.IpAddress));
    }

    [Fact]
    public async Task SetCreateAndUpdateInfo_FillOnAddAndRefreshOnlyUpdateOnChange()
    {
        var start = DateTimeOffset.UtcNow;
        var note = await SaveNote(Db);
        Assert.All(new[] { note.CreateInfo, note.UpdateInfo }, info =>
            Assert.Equal(("alice", "127.0.0.1"), (info.UserInfo!.UserName, info.RequestInfo!.IpAddress)));
        Assert.InRange(note.CreateInfo.Time, start, DateTimeOffset.UtcNow);
        var (created, updated) = (note.CreateInfo.Time, note.UpdateInfo.Time);

        note.Text = "b";
        await Db.SaveChangesAsync();

        Assert.Equal(created, note.CreateInfo.Time);
        // The strict comparison assumes the clock advances between the two saves.
        Assert.True(note.UpdateInfo.Time > updated);
    }

    [Fact]
    public async Task EntityWithoutInterfaces_GetsNoRowAndIsLeftAlone()
    {
        // AutoLogItem implements none of the audit interfaces. Both GetAutoLogItem overloads must
        // return null, and both Set calls must complete without throwing.
        var entry = Db.Entry(new AutoLogItem());

        Assert.Null(await Service.GetAutoLogItem(Db, entry));
        Assert.Null(await Service.GetAutoLogItem(entry));
        Service.SetCreateInfo(entry);
        Service.SetUpdateInfo(entry);
    }

    [Fact]
    public async Task GetAutoLogItem_PurgesRowsOlderThanMaxTimeSpan()
    {
        // With edge = now − MaxTimeSpan, a row dated edge + 1 day must survive and a row dated
        // edge − 1 day must be purged.
        var edge = DateTimeOffset.UtcNow - AutoLogItem.MaxTimeSpan;
        var logs = Db.Set<AutoLogItem>();
        var kept = new AutoLogItem { Time = edge.AddDays(1) };
        logs.AddRange(kept, new AutoLogItem { Time = edge.AddDays(-1) });
        // Synchronous SaveChanges skips the stamping override, so the chosen Time values are
        // stored as given.
        Db.SaveChanges();

        await Service.GetAutoLogItem(Db, Db.Entry(new Note()));
        Assert.Equal([kept.Id], logs.AsNoTracking().Select(i => i.Id).ToList());

        // Repeats the check with the one-argument overload, which must purge as well.
        logs.Add(new AutoLogItem { Time = edge.AddDays(-1) });
        Db.SaveChanges();
        await Service.GetAutoLogItem(Db.Entry(new Note()));
        Assert.Equal([kept.Id], logs.AsNoTracking().Select(i => i.Id).ToList());
    }

    [Fact]
    public async Task GetAutoLogItem_JoinsCompositeKeyWithBar()
    {
        using var pairs = new PairDbContext();

        // The entry can come from another context. Key values 1 and 2 join to "1|2".
        var item = await Service.GetAutoLogItem(Db, pairs.Entry(new Pair { A = 1, B = 2 }));

        Assert.Equal("1|2", item!.ModelId);
    }

    [Fact]
    public async Task WithoutProviders_ValuesAreNull()
    {
        using var bare = NewScope(false, false);
        var service = bare.ServiceProvider.GetRequiredService<AutoLogService>();
        var note = new Note();
        var entry = bare.ServiceProvider.GetRequiredService<ExampleDbContext>().Entry(note);

        service.SetCreateInfo(entry);
        service.SetUpdateInfo(entry);
        var item = await service.GetAutoLogItem(entry);

        // The coalescing pattern passes only when both the user and request parts are null.
        Assert.All(new[] { note.CreateInfo, note.UpdateInfo }, info => Assert.Null(info.UserInfo ?? (object?)info.RequestInfo));
        Assert.Null(item!.UserInfo ?? (object?)item.RequestInfo);
    }

    [Fact]
    public async Task GetAutoLogItem_LogsProxyUnderEntityClass()
    {
        using var proxied = NewScope(true, true);
        var id = (await SaveNote(proxied.ServiceProvider.GetRequiredService<ExampleDbContext>())).Id;
        // A fresh scope loads the note from the database as a proxy instead of returning the plain
        // instance that was saved.
        using var other = proxied.ServiceProvider.CreateScope();
        var db = other.ServiceProvider.GetRequiredService<ExampleDbContext>();
        var loaded = db.Notes.Single(n => n.Id == id);
        Assert.StartsWith("Castle.Proxies", loaded.GetType().Namespace);

        var item = await other.ServiceProvider.GetRequiredService<AutoLogService>().GetAutoLogItem(db, db.Entry(loaded));

        // ModelType and ModelName must name the entity class, not the generated proxy type.
        Assert.Equal(("TalnoVex.Example.Note", "Note"), (item!.ModelType, item.ModelName));
    }
}
