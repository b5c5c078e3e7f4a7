using Microsoft.EntityFrameworkCore;

namespace Torrador.FileTransfer.Service.Common.Database.Extensions;

public static class DbSetExtensions
{
    /// <summary>Tracks the entity as added when its generated key is unset, else as modified.</summary>
    public static void AddOrUpdate<T>(this DbSet<T> set, T entity) where T : class => set.Update(entity);
}
