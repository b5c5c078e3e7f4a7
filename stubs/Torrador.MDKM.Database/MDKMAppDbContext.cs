// Stand-in for Torrador.MDKM.Database: the MDKM tenant database on SQLite, holding only the tables and columns this service uses.
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Torrador.MDKM.Database.Tables;

namespace Torrador.MDKM.Database;

public partial class MDKMAppDbContext : DbContext
{
    private static readonly ConcurrentDictionary<string, bool> CreatedDatabases = new();
    private string _instanceConnectionString = string.Empty;

    /// <summary>The tenant's connection string; the schema is created from the model on its first use.</summary>
    public string InstanceConnectionString
    {
        get => _instanceConnectionString;
        set
        {
            _instanceConnectionString = value;
            CreatedDatabases.GetOrAdd(value, _ =>
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(value).DataSource));
                Directory.CreateDirectory(folder!);
                return Database.EnsureCreated();
            });
        }
    }

    public DbSet<tMdkProgramState> tMdkProgramState { get; set; } = null!;

    public DbSet<tMdkImportServiceLog> TMdkImportServiceLog { get; set; } = null!;

    public DbSet<tMdkDatabaseVersion> tMdkDatabaseVersion { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite(InstanceConnectionString);
}
