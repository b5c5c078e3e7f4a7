// Stand-in for Torrador.MDKM.Database: the MDKM tenant database on SQLite, holding only the tables and columns this service uses.
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Torrador.MDKM.Database.Tables;

namespace Torrador.MDKM.Database;

public partial class MDKMAppDbContext : DbContext
{
    private static readonly HashSet<string> CreatedDatabases = new();
    private string _instanceConnectionString = string.Empty;

    /// <summary>The tenant's connection string; the schema is created from the model on its first use.</summary>
    public string InstanceConnectionString
    {
        get => _instanceConnectionString;
        set
        {
            _instanceConnectionString = value;
            lock (CreatedDatabases)
            {
                if (!CreatedDatabases.Contains(value))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(value).DataSource))!);
                    Database.EnsureCreated();
                    CreatedDatabases.Add(value);
                }
            }
        }
    }

    public DbSet<tMdkProgramState> tMdkProgramState { get; set; } = null!;

    public DbSet<tMdkImportServiceLog> TMdkImportServiceLog { get; set; } = null!;

    public DbSet<tMdkDatabaseVersion> tMdkDatabaseVersion { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite(InstanceConnectionString);
}
