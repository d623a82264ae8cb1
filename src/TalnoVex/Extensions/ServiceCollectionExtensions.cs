/*
 * Registers AutoLogService as scoped. The generic overload also maps IDbContext to the given
 * context unless that exact pairing is already registered, so repeated calls add no duplicate.
 */
using TalnoVex.Services;
using BrivonorDbContextLibrary;
using Microsoft.Extensions.DependencyInjection;

namespace TalnoVex.Extensions;

public static class ServiceCollectionExtensions
{
    public static void AddAutoLog<TDbContext>(this IServiceCollection services) where TDbContext : IDbContext
    {
        if (!services.Any(s => s.ServiceType == typeof(IDbContext)
                               && s.ImplementationType == typeof(TDbContext)))
        {
            services.AddScoped(typeof(IDbContext), typeof(TDbContext));
        }

        services.AddAutoLog();
    }

    public static void AddAutoLog(this IServiceCollection services)
    {
        services.AddScoped<AutoLogService>();
    }
}
