using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Common;

/// <summary>
/// Creates database contexts for the tenant that a job works for.
/// </summary>
public class MdmScopedDatabaseFactory
{
    private readonly ConfigManager _configManager;
    private string _connectionString = string.Empty;

    public MdmScopedDatabaseFactory(ConfigManager configManager)
    {
        _configManager = configManager;
    }

    /// <summary>Makes the tenant's database the one that <see cref="CreateDbContext"/> opens.</summary>
    public void SetCurrentTenant(string tenantName)
    {
        _connectionString = DatabaseConnectionHelper.BuildConnectionString(_configManager.GetConnection(tenantName));
    }

    /// <summary>A new context on the current tenant's database.</summary>
    public MDKMAppDbContext CreateDbContext()
    {
        if (string.IsNullOrEmpty(_connectionString))
        {
            throw new InvalidOperationException("No tenant with a database connection is set.");
        }

        return new MDKMAppDbContext { InstanceConnectionString = _connectionString };
    }
}
