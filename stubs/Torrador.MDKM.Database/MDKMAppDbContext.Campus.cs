// Stand-in for Torrador.MDKM.Database: the complaints that the Amondis import updates and the Campus statistics.
using Microsoft.EntityFrameworkCore;
using Torrador.MDKM.Database.Tables;

namespace Torrador.MDKM.Database;

public partial class MDKMAppDbContext
{
    public DbSet<tMdkComplaint> tMdkComplaint { get; set; } = null!;

    public DbSet<tmdkStatistics> tmdkStatistics { get; set; } = null!;
}
