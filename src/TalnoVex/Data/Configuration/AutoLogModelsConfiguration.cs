/*
 * Sets up the EF Core model for the audit trail. It maps AutoLogItem to the AutoLogs table, with
 * user and request details stored in the same row. It then scans each non-owned entity type
 * already in the model. Types that implement the create or update contract get a required owned
 * AutoLogInfo under CreateInfo or UpdateInfo. ConfigureAutoLog has to run after the audited
 * entities are registered, because only types already present in the model are scanned.
 */
using TalnoVex.Models;
using TalnoVex.Models.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TalnoVex.Data.Configuration;

public static class AutoLogModelsConfiguration
{
    public static void ConfigureAutoLog(this ModelBuilder builder)
    {
        builder.ApplyConfiguration(new AutoLogConfiguration());

        foreach (var entity in builder.Model.GetEntityTypes())
        {
            // Owned types such as AutoLogInfo and its parts are listed here too, but they get no
            // audit stamp of their own.
            if (entity.IsOwned())
            {
                continue;
            }

            if (typeof(IHasAutoLogCreateInfo).IsAssignableFrom(entity.ClrType))
            {
                builder.Entity(entity.ClrType, entityTypeBuilder =>
                {
                    // The navigation is named by string because the CLR type is known only at
                    // runtime. The name must match the property the interface declares.
                    entityTypeBuilder.OwnsOne(typeof(AutoLogInfo), "CreateInfo", ownedNavigationBuilder =>
                    {
                        ownedNavigationBuilder.Navigation("RequestInfo").IsRequired();
                        ownedNavigationBuilder.Navigation("UserInfo").IsRequired();
                    });
                    entityTypeBuilder.Navigation("CreateInfo").IsRequired();
                });
            }

            if (typeof(IHasAutoLogUpdateInfo).IsAssignableFrom(entity.ClrType))
            {
                builder.Entity(entity.ClrType, entityTypeBuilder =>
                {
                    entityTypeBuilder.OwnsOne(typeof(AutoLogInfo), "UpdateInfo", ownedNavigationBuilder =>
                    {
                        ownedNavigationBuilder.Navigation("RequestInfo").IsRequired();
                        ownedNavigationBuilder.Navigation("UserInfo").IsRequired();
                    });
                    entityTypeBuilder.Navigation("UpdateInfo").IsRequired();
                });
            }
        }
    }
}

class AutoLogConfiguration : IEntityTypeConfiguration<AutoLogItem>
{
    public void Configure(EntityTypeBuilder<AutoLogItem> builder)
    {
        builder.ToTable("AutoLogs");

        builder.OwnsOne(a => a.UserInfo, ui =>
        {
            // HasColumnName drops EF's default owner prefix, so the column is UserId rather than
            // UserInfo_UserId.
            ui.Property(u => u.UserId).HasColumnName(nameof(AutoLogUserInfo.UserId));
            ui.Property(u => u.UserType).HasColumnName(nameof(AutoLogUserInfo.UserType));
            ui.Property(u => u.UserName).HasColumnName(nameof(AutoLogUserInfo.UserName));
        });

        builder.Navigation(a => a.UserInfo).IsRequired();

        builder.OwnsOne(a => a.RequestInfo, ri =>
        {
            ri.Property(r => r.IpAddress).HasColumnName(nameof(AutoLogRequestInfo.IpAddress));
        });

        builder.Navigation(a => a.RequestInfo).IsRequired();
    }
}
