/*
 * Runs one upload pass for a tenant as a job scheduled at a polling interval on a given queue.
 * Execute binds the tenant to the scoped database factory and tags log events with the tenant. It
 * then resolves the upload service from a new scope and checks, in this order, that the portal
 * service is reachable, that the database connection is valid and that the configuration is valid.
 * A failed check logs an error and returns. Any exception is logged as critical and not rethrown,
 * so the job itself does not fail.
 */
using System.Reflection;

using Hangfire.Server;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Torrador.FileTransfer.Service.Common;
using Torrador.FileTransfer.Service.Common.Extensions;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Database;

using Serilog.Context;

namespace Torrador.FileTransfer.Service.Backend.Processor.LePortal;

public class LePortalUploadProcessor : BaseBackgroundProcessor<LePortalUploadProcessor>
{
    /// <summary>
    /// The factory is shared with ValidateConfiguration, and its tenant is set at the start of each
    /// Execute.
    /// </summary>
    private readonly MdmScopedDatabaseFactory _mdmScopedDatabaseFactory;

    public LePortalUploadProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, MdmScopedDatabaseFactory mdmScopedDatabaseFactory, ILogger<LePortalUploadProcessor> logger) : base(serviceProvider, workerConfiguration, configManager, logger)
    {
        _mdmScopedDatabaseFactory = mdmScopedDatabaseFactory;
    }

    public LePortalUploadProcessor()
    {

    }

    public static string Register(TimeSpan pollingInterval, string queueName, string tenantName)
    {
        var registrationName = $"LePortalUploadProcessor_{tenantName}";

        return RegisterJob(pollingInterval, tenantName, queueName, registrationName);
    }


    public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
    {
        // This must run first so that later uses of the factory, including ValidateConfiguration,
        // act on this tenant.
        _mdmScopedDatabaseFactory.SetCurrentTenant(tenantName);

        // The Instance property stays on every log event written until Execute returns.
        using var propertyContext = LogContext.PushProperty("Instance", tenantName);

        try
        {
            // The scope and the upload service are disposed when the try block exits, on success
            // or on an early return.
            using var scope = ServiceProvider.CreateScope();
            using var service = scope.ServiceProvider.GetRequiredService<IUploadService>();

            // The entry assembly's version is passed along, falling back to an empty Version when
            // none can be read.
            var helicAvailable = await LePortalHelper.IsMdkPortalServiceAvailable(tenantName, WorkerConfiguration, Logger,
                Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(),
                nameof(LePortalProcessor),
                context)
                .ConfigureAwait(false);

            if (helicAvailable == false)
            {
                Logger.LogError(context?.BackgroundJob.Id, $"LePortalUploadProcessor exit because of helic-portal is no reachable.");
                return;
            }

            var validDb = await ValidateDatabaseConnection(ConfigManager, tenantName, context).ConfigureAwait(false);

            if (!validDb.IsValid)
            {
                Logger.LogError(context?.BackgroundJob.Id,
                    $"{nameof(LePortalUploadProcessor)}::{nameof(Execute)} exit because of no valid database connection");
                return;
            }

            // Takes Ik from the first tenant entry that has a non-empty HelicClientId. It uses an
            // empty string when the tenant config is missing or no entry matches.
            var helicClientId = WorkerConfiguration.GetGlobalTenantConfig(tenantName, Logger)?.Tenants.FirstOrDefault(c => !string.IsNullOrEmpty(c.HelicClientId))?.Ik ?? string.Empty;

            var valid = await LePortalProcessor.ValidateConfiguration(_mdmScopedDatabaseFactory, context, tenantName, WorkerConfiguration,
                validDb.ConnectionString, helicClientId, Logger, cancellationToken).ConfigureAwait(false);

            // Only the first element of the validation result decides whether the upload runs.
            if (!valid.Item1)
            {
                Logger.LogError(context?.BackgroundJob.Id,
                    $"{nameof(LePortalUploadProcessor)}::{nameof(Execute)} exit because of no valid configuration");
                return;
            }

            // The upload uses the same connection string that passed validation.
            await service.Execute(context, WorkerConfiguration, validDb.ConnectionString, tenantName, Logger, cancellationToken).ConfigureAwait(false);

            Logger.LogInformation(context?.BackgroundJob.Id,
                $"{nameof(LePortalUploadProcessor)}::{nameof(Execute)} finished successfully for tenant {tenantName}");
        }
        catch (Exception e)
        {
            // The exception is logged but not rethrown, so the scheduler sees this run as
            // completed.
            Logger.LogCritical(context?.BackgroundJob.Id, e, $"An error occurred during {nameof(LePortalUploadProcessor)}::{nameof(Execute)}()");
        }
    }
}
