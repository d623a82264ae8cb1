// Stand-in for the maker's separate BrivonorDbContextLibrary, which no registry serves:
// only the members TalnoVex calls. A caller's EF Core DbContext implements it by declaring ": IDbContext".
using Microsoft.EntityFrameworkCore;

namespace BrivonorDbContextLibrary;

public interface IDbContext : IDisposable
{
    DbSet<TEntity> Set<TEntity>() where TEntity : class;
}
