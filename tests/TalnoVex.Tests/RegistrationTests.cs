using BrivonorDbContextLibrary;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TalnoVex.Extensions;
using TalnoVex.Services;

namespace TalnoVex.Tests;

public class RegistrationTests
{
    public class TestDbContext(DbContextOptions<TestDbContext> options) : DbContext(options), IDbContext;

    [Fact]
    public void AddAutoLog_RegistersDbContextOnceAndService()
    {
        var services = new ServiceCollection();
        services.AddDbContext<TestDbContext>(o => o.UseSqlite("DataSource=:memory:"));
        services.AddAutoLog<TestDbContext>();
        services.AddAutoLog<TestDbContext>();

        Assert.Single(services, s => s.ServiceType == typeof(IDbContext));
        using var scope = services.BuildServiceProvider().CreateScope();
        Assert.IsType<TestDbContext>(scope.ServiceProvider.GetRequiredService<IDbContext>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<AutoLogService>());

        var plain = new ServiceCollection();
        plain.AddAutoLog();
        Assert.Contains(plain, s => s.ServiceType == typeof(AutoLogService));
        Assert.DoesNotContain(plain, s => s.ServiceType == typeof(IDbContext));
    }
}
