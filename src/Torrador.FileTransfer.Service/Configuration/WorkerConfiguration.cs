using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.Hangfire.Extensions;

namespace Torrador.FileTransfer.Service.Configuration;

/// <summary>
/// The service's settings, bound from the "WorkerConfiguration" section of appsettings.json.
/// </summary>
public class WorkerConfiguration
{
    public bool DisableMDKWorker { get; set; }

    public TimeSpan PollingInterval { get; set; } = TimeSpan.FromMinutes(5);

    public string? ProxyUrl { get; set; }

    public string? ProxyUser { get; set; }

    public string? ProxyPassword { get; set; }

    public bool UseSystemProxy { get; set; }

    public string TempDirectory { get; set; } = Path.GetTempPath();

    public string MDKMAppPath { get; set; } = string.Empty;

    public int CleanUpDaysLimit { get; set; } = 30;

    public string HelicVersion { get; set; } = string.Empty;

    /// <summary>The address of the MD LE portal.</summary>
    public string MdkPortalUrl { get; set; } = string.Empty;

    public ConfigDateTime? StatisticsUpdateTime { get; set; }

    public bool? ForceUpdateStatistics { get; set; }

    /// <summary>The settings of each MDKM tenant, by its connection name.</summary>
    public Dictionary<string, GlobalTenantConfig> GlobalTenantConfigs { get; set; } = new();

    /// <summary>
    /// Checks the settings and logs what is wrong.
    /// </summary>
    public bool IsValid(ILogger logger)
    {
        var valid = true;
        if (PollingInterval <= TimeSpan.Zero)
        {
            logger.LogError("WorkerConfiguration: PollingInterval must be positive");
            valid = false;
        }

        if (string.IsNullOrWhiteSpace(TempDirectory))
        {
            logger.LogError("WorkerConfiguration: TempDirectory is not set");
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// The settings of the tenant; an unknown tenant is logged.
    /// </summary>
    public GlobalTenantConfig? GetGlobalTenantConfig(string tenantName, ILogger logger, PerformContext? context = null)
    {
        var tenant = GetTenant(tenantName);
        if (tenant == null)
        {
            logger.LogWarning(context?.BackgroundJob.Id, "No configuration found for tenant {TenantName}", tenantName);
        }

        return tenant;
    }

    /// <summary>
    /// The settings of the tenant, or null.
    /// </summary>
    public GlobalTenantConfig? GetTenant(string tenantName) => GlobalTenantConfigs.GetValueOrDefault(tenantName);
}
