/*
 * Builds audit data from EF Core change-tracker entries. GetAutoLogItem first purges expired log
 * rows, then turns an entry of an IHasAutoLog entity into a new AutoLogItem. SetCreateInfo and
 * SetUpdateInfo stamp time, request and user details onto the entity itself. Request and user
 * details come from optional providers resolved in a fresh scope on each call, so with no provider
 * registered those parts stay null.
 */
using TalnoVex.Extensions;
using TalnoVex.Models;
using TalnoVex.Models.Contracts;
using TalnoVex.Services.Contracts;
using BrivonorDbContextLibrary;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;

namespace TalnoVex.Services;

public class AutoLogService
{
    private readonly IServiceProvider _serviceProvider;

    public AutoLogService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task<AutoLogItem?> GetAutoLogItem(EntityEntry entry)
    {
        if (entry.Entity is not IHasAutoLog)
        {
            return null;
        }

        // This overload resolves its own IDbContext in a new scope and disposes it when the call
        // ends.
        using var scope = _serviceProvider.CreateScope();
        using var dbContext = scope.ServiceProvider.GetRequiredService<IDbContext>();
        return await GetAutoLogItem(dbContext, entry);
    }

    public async Task<AutoLogItem?> GetAutoLogItem(IDbContext dbContext, EntityEntry entry)
    {
        if (entry.Entity is not IHasAutoLog)
        {
            return null;
        }

        using var scope = _serviceProvider.CreateScope();
        var maxDate = DateTimeOffset.UtcNow - AutoLogItem.MaxTimeSpan;
        // Every call runs a bulk delete against the database, outside the change tracker, before
        // this entry is logged. With the 365-day limit, any item timed at or before now minus 365
        // days is removed.
        await dbContext.Set<AutoLogItem>().Where(item => item.Time <= maxDate).ExecuteDeleteAsync();

        var key = entry.Metadata.FindPrimaryKey();
        // Key values are joined by "|", so keys 5 and "A" give "5|A". A null part becomes empty,
        // and an entity with no primary key gives null.
        var keyValue = key == null ? null : string.Join("|", key.Properties.Select(p => entry.Property(p.Name).CurrentValue?.ToString()));

        var item = new AutoLogItem
        {
            Time = DateTimeOffset.UtcNow,
            EntityState = entry.State.ToString(),
            ModelId = keyValue,
            ModelType = entry.Entity.GetTypeNotProxy().FullName!,
            ModelName = entry.Entity.GetTypeNotProxy().Name,
        };

        var requestInfoProvider = scope.ServiceProvider.GetService<IAutoLogRequestInfoProvider>();
        if (requestInfoProvider != null)
        {
            item.RequestInfo = requestInfoProvider.GetRequestInfo();
        }

        var userProvider = scope.ServiceProvider.GetService<IAutoLogUserProvider>();
        if (userProvider != null)
        {
            item.UserInfo = userProvider.GetUserInfo();
        }

        // The item is only returned, and the caller decides whether to add and save it.
        return item;
    }

    public void SetCreateInfo(EntityEntry entry)
    {
        var item = entry.Entity as IHasAutoLogCreateInfo;

        if (item == null)
        {
            return;
        }

        using var scope = _serviceProvider.CreateScope();

        var requestProvider = scope.ServiceProvider.GetService<IAutoLogRequestInfoProvider>();
        var requestInfo = requestProvider?.GetRequestInfo();

        var userProvider = scope.ServiceProvider.GetService<IAutoLogUserProvider>();
        var user = userProvider?.GetUserInfo();

        // An existing stamp object is reused and overwritten, so only the latest call's time,
        // request and user remain.
        item.CreateInfo ??= new AutoLogInfo();
        item.CreateInfo.Time = DateTimeOffset.UtcNow;
        item.CreateInfo.RequestInfo = requestInfo;
        item.CreateInfo.UserInfo = user;
    }

    public void SetUpdateInfo(EntityEntry entry)
    {
        var item = entry.Entity as IHasAutoLogUpdateInfo;

        if (item == null)
        {
            return;
        }

        using var scope = _serviceProvider.CreateScope();

        var requestProvider = scope.ServiceProvider.GetService<IAutoLogRequestInfoProvider>();
        var requestInfo = requestProvider?.GetRequestInfo();

        var userProvider = scope.ServiceProvider.GetService<IAutoLogUserProvider>();
        var user = userProvider?.GetUserInfo();

        item.UpdateInfo ??= new AutoLogInfo();
        item.UpdateInfo.Time = DateTimeOffset.UtcNow;
        item.UpdateInfo.RequestInfo = requestInfo;
        item.UpdateInfo.UserInfo = user;
    }
}
