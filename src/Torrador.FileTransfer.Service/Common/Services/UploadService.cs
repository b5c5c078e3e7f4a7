/*
 * Uploads every pending row of tMdkLeDocumentUpload for one tenant to the LE portal and marks it
 * uploaded. Each row is read from its FilePath, sent to its VorgangsId and saved on its own. A
 * failing row stays pending for a later run while the rest continue, and cancellation is not
 * caught, so it ends the run.
 */
using System.Reflection;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Common.Utils;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Common.Services;

/// <summary>
/// Uploads the documents in tMdkLeDocumentUpload that are not yet uploaded to their LE-portal process.
/// </summary>
public class UploadService : IUploadService
{
    public async Task Execute(PerformContext? context, WorkerConfiguration workerConfiguration, string connectionString, string tenantName,
        ILogger logger, CancellationToken cancellationToken)
    {
        // Only the first hospital with a client id is used, and all of the tenant's rows go out
        // with its credentials.
        var tenantConfig = workerConfiguration.GetTenant(tenantName)?.Tenants.FirstOrDefault(t => !string.IsNullOrEmpty(t.HelicClientId));
        // The client stays null for an unknown tenant, for a tenant without any client id, or when
        // MdkPortalUrl is empty.
        var client = tenantConfig == null
            ? null
            : HelicUtils.CreateHelicClient(workerConfiguration, tenantConfig, logger, Assembly.GetEntryAssembly()?.GetName().Version,
                $"{nameof(UploadService)}_{tenantName}", context);
        if (client == null)
        {
            logger.LogError(context?.BackgroundJob.Id, "No LE-portal client for tenant {TenantName}", tenantName);
            return;
        }

        await using var db = new MDKMAppDbContext { InstanceConnectionString = connectionString };
        // The pending rows are loaded in full first, so rows added during the run wait for the
        // next one.
        foreach (var upload in await db.tMdkLeDocumentUpload.Where(u => !u.Uploaded).ToListAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await using (var content = File.OpenRead(upload.FilePath))
                {
                    await client.DocumentUploadAsync(upload.VorgangsId, Path.GetFileName(upload.FilePath), content, cancellationToken)
                        .ConfigureAwait(false);
                }

                upload.Uploaded = true;
                upload.UploadDate = DateTime.Now;
                // Saving after each row keeps earlier successes flagged even if a later row fails.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                logger.LogInformation(context?.BackgroundJob.Id, "Uploaded {File} to process {VorgangsId}", upload.FilePath, upload.VorgangsId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Errors from opening the file, the upload or the save are logged and the loop
                // goes on, while the filter lets OperationCanceledException through.
                logger.LogError(context?.BackgroundJob.Id, ex, "Upload of {File} to process {VorgangsId} failed", upload.FilePath, upload.VorgangsId);
            }
        }
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
