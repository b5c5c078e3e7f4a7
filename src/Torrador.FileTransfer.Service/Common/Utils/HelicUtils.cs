using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKPortal.Helic;

namespace Torrador.FileTransfer.Service.Common.Utils;

/// <summary>
/// Creates the clients of the MD LE portal.
/// </summary>
public static class HelicUtils
{
    /// <summary>A client of the portal that WorkerConfiguration.MdkPortalUrl names, signed in as the hospital; null without a portal address.</summary>
    public static HelicClient? CreateHelicClient(WorkerConfiguration workerConfiguration, TenantConfig tenantConfig, ILogger logger,
        Version? version, string clientName, PerformContext? context)
    {
        if (string.IsNullOrWhiteSpace(workerConfiguration.MdkPortalUrl))
        {
            logger.LogError(context?.BackgroundJob.Id, "WorkerConfiguration: MdkPortalUrl is not set");
            return null;
        }

        return new HelicClient(workerConfiguration.MdkPortalUrl, tenantConfig.HelicClientId ?? string.Empty,
            tenantConfig.HelicClientSecret ?? string.Empty, $"{clientName}/{version}");
    }
}
