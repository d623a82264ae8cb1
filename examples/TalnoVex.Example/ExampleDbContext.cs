/*
 * Defines a note entity that carries creation and update info, and a context that stamps that info
 * and queues an audit row for each changed entry before saving. SaveChangesAsync takes a snapshot
 * of the Added, Modified and Deleted entries and hands each one to the injected AutoLogService. It
 * adds any AutoLogItem the service returns to this same context, so the base save writes the
 * entity changes and their audit rows together.
 */
using BrivonorDbContextLibrary;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using TalnoVex.Data.Configuration;
using TalnoVex.Models;
using TalnoVex.Models.Contracts;
using TalnoVex.Services;

namespace TalnoVex.Example;

public class Note : IHasAutoLog, IHasAutoLogCreateInfo, IHasAutoLogUpdateInfo
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// Stays unset until SetCreateInfo fills it during the note's first SaveChangesAsync.
    /// </summary>
    public AutoLogInfo CreateInfo { get; set; } = null!;
    public AutoLogInfo UpdateInfo { get; set; } = null!;
}

public class ExampleDbContext(DbContextOptions<ExampleDbContext> options, AutoLogService autoLogService)
    : DbContext(options), IDbContext
{
    public DbSet<Note> Notes => Set<Note>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite cannot compare DateTimeOffset in SQL, which the purge of old AutoLogs rows does.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Note>();
        modelBuilder.ConfigureAutoLog();
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // The snapshot matters because the loop adds AutoLogItem rows to the tracker. Enumerating
        // the tracker directly would see those additions, and the new rows are not stamped or
        // logged themselves.
        var entries = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();
        foreach (var entry in entries)
        {
            // A new entry gets both infos, so UpdateInfo is filled from the first save. Deleted
            // entries get no info but can still get an audit row.
            if (entry.State == EntityState.Added)
            {
                autoLogService.SetCreateInfo(entry);
                autoLogService.SetUpdateInfo(entry);
            }
            else if (entry.State == EntityState.Modified)
            {
                autoLogService.SetUpdateInfo(entry);
            }

            // The tests expect null for an entity that implements none of the audit interfaces; in
            // that case nothing is queued.
            var item = await autoLogService.GetAutoLogItem(this, entry);
            if (item != null)
            {
                Set<AutoLogItem>().Add(item);
            }
        }

        // Only this async path stamps and logs, because synchronous SaveChanges is not overridden.
        // The tests rely on this to insert AutoLogItem rows with chosen times.
        return await base.SaveChangesAsync(cancellationToken);
    }
}
