// Stand-in for Torrador.MDKM.Database: the tables of the §301 messages, the INKA/MBEG queues and the Amondis import.
using Microsoft.EntityFrameworkCore;
using Torrador.MDKM.Database.Tables;

namespace Torrador.MDKM.Database;

public partial class MDKMAppDbContext
{
    public DbSet<tMdkAnfmMbeg> tMdkAnfmMbeg { get; set; } = null!;

    public DbSet<tMdkInkaQueue> tMdkInkaQueue { get; set; } = null!;

    public DbSet<tMdkMbegQueue> tMdkMbegQueue { get; set; } = null!;

    public DbSet<KAIN_INKA_Kopf> KAIN_INKA_Kopf { get; set; } = null!;

    public DbSet<tMdkAmondisImport> tMdkAmondisImport { get; set; } = null!;
}
