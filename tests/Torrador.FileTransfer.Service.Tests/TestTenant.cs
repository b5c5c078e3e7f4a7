using System.Text.Json;
using Hangfire;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torrador.FileTransfer.Service;
using Torrador.MDKM.Database;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrador.FileTransfer.Service.Tests;

/// <summary>
/// A temporary tenant: its folder, its SQLite database in the connection file, and the service's settings for it,
/// with the service's DI built as Program builds it once the settings are made.
/// </summary>
public sealed class TestTenant : IDisposable
{
    public const string Name = "TestTenant";
    private readonly List<IDisposable> _scopes = new();
    private ServiceProvider? _services;

    public TestTenant()
    {
        // JsonSerializer writes no spaces, so the Import301 test can find "\"Password\":\"\"" and
        // replace it.
        File.WriteAllText(ConnectionFile, JsonSerializer.Serialize(new[] { new { Name, Server = "localhost", Database = Path("mdkm.db"), User = "mdkm", Password = "" } }));
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Serilog:MinimumLevel:Default"] = "Warning",
            ["WorkerConfiguration:TempDirectory"] = Path("temp"),
            ["WorkerConfiguration:MDKMAppPath"] = RepoPath("stubs", "MDKMApp"),
            ["WorkerConfiguration:MdkPortalUrl"] = Path("portal"),
            [Key("Tenants:0:Ik")] = "260000001",
        }).Build();
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Path is usable there.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("tenant").FullName;

    public string ConnectionFile => Path("connections.json");

    public string ConnectionString => $"Data Source={Path("mdkm.db")}";

    /// <summary>The service's settings; set them before the first use of Services.</summary>
    public IConfigurationRoot Configuration { get; }

    /// <summary>Sets a setting of this tenant's GlobalTenantConfig, e.g. "ImportService301:Activated".</summary>
    public string? this[string key]
    {
        get => Configuration[Key(key)];
        set => Configuration[Key(key)] = value;
    }

    /// <summary>The service's DI as Program.AddServices builds it, with the job storage set.</summary>
    public IServiceProvider Services
    {
        get
        {
            // The DI is built on first use, so settings made before it take effect and later ones
            // are not applied.
            if (_services == null)
            {
                var services = new ServiceCollection();
                Program.AddServices(services, Configuration, ConnectionFile);
                _services = services.BuildServiceProvider();
                // This resolves the JobStorage registration so the job storage is set before tests
                // use it.
                _services.GetRequiredService<JobStorage>();
            }

            return _services;
        }
    }

    public static string Key(string key) => $"WorkerConfiguration:GlobalTenantConfigs:{Name}:{key}";

    public static string RepoPath(params string[] parts)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // It walks up from the test output until it reaches the folder that holds "stubs".
        while (!Directory.Exists(System.IO.Path.Combine(folder.FullName, "stubs")))
        {
            folder = folder.Parent!;
        }

        return System.IO.Path.Combine([folder.FullName, .. parts]);
    }

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    /// <summary>Creates T as Hangfire's job activator builds a processor before it runs Execute.</summary>
    public T Create<T>()
    {
        // Builds the DI first, since JobActivator.Current is used right after.
        _ = Services;
        var scope = JobActivator.Current.BeginScope((JobActivatorContext)null!);
        // Scopes are kept so they are disposed with the tenant.
        _scopes.Add(scope);
        return (T)scope.Resolve(typeof(T));
    }

    /// <summary>
    /// Each call opens a new context on the same SQLite file, and the caller disposes it.
    /// </summary>
    public MDKMAppDbContext Db() => new() { InstanceConnectionString = ConnectionString };

    public void Dispose()
    {
        _scopes.ForEach(s => s.Dispose());
        _services?.Dispose();
        // Pooled SQLite connections keep the database file open, which would block deleting Root.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}
