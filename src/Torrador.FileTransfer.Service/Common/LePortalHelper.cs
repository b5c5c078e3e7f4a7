/*
 * Checks whether a tenant's LE portal answers by creating a client with an empty tenant
 * configuration and asking it for the system version.
 */
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common.Utils;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;

namespace Torrador.FileTransfer.Service.Common;

/// <summary>
/// Helpers of the LE-portal jobs.
/// </summary>
public static class LePortalHelper
{
    /// <summary>Whether the portal answers its system version.</summary>
    public static async Task<bool> IsMdkPortalServiceAvailable(string tenantName, WorkerConfiguration workerConfiguration, ILogger logger,
        Version version, string clientName, PerformContext? context)
    {
        try
        {
            // The system version needs no sign-in.
            var client = HelicUtils.CreateHelicClient(workerConfiguration, new TenantConfig(), logger, version, clientName, context);
            // No client could be created from the configuration.
            if (client == null)
            {
                return false;
            }

            // Passes CancellationToken.None, so nothing in this method can cut the call short.
            var systemVersion = await client.SystemVersionAsync(CancellationToken.None).ConfigureAwait(false);
            logger.LogDebug(context?.BackgroundJob.Id, "LE portal of {TenantName} answers {SystemVersion}", tenantName, systemVersion);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including one while creating the client, is logged as a warning and
            // reported as unavailable instead of being thrown.
            logger.LogWarning(context?.BackgroundJob.Id, ex, "LE portal of {TenantName} is not reachable", tenantName);
            return false;
        }
    }
}
