// Stand-in for Torrador.MDKM.Database's GetUpdateDate.
using Microsoft.EntityFrameworkCore;

namespace Torrador.MDKM.Database.Extensions;

public static class DatabaseVersionExtensions
{
    /// <summary>The date the database was updated to that version; null when it never was.</summary>
    public static async Task<DateTime?> GetUpdateDate(this MDKMAppDbContext db, int major, int minor, int revision) =>
        await db.tMdkDatabaseVersion
            .Where(v => v.Major == major && v.Minor == minor && v.Revision == revision)
            .Select(v => (DateTime?)v.UpdateDate)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
}
