// Stand-in for Torrador.MDKM.Database: the LE-portal tables.
using Microsoft.EntityFrameworkCore;
using Torrador.MDKM.Database.Tables;

namespace Torrador.MDKM.Database;

public partial class MDKMAppDbContext
{
    public DbSet<tMdkLeProcessUpdateState> tMdkLeProcessUpdateState { get; set; } = null!;

    public DbSet<tMdkLeConfig> tMdkLeConfig { get; set; } = null!;

    public DbSet<tMdkLeProcess> tMdkLeProcess { get; set; } = null!;

    public DbSet<tMdkLeDocumentUpload> tMdkLeDocumentUpload { get; set; } = null!;
}
