using Microsoft.EntityFrameworkCore;

namespace Torrador.FileTransfer.Service.Common.Database.Extensions;

public static class DbSetExtensions
{
    public static void AddOrUpdate<T>(this DbSet<T> set, T entity) where T : class => throw new NotImplementedException();
}
