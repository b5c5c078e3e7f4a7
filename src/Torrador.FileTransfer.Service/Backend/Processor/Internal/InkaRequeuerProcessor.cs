/*
 * Requeues INKA messages once per tenant. A recurring Hangfire job checks a program-state marker
 * and looks up the update date recorded for version 2024.0.0. It then rebuilds every INKA header
 * created since then as an EDIFACT string and adds it to the INKA queue, either as a file entry or
 * as a SAP entry. After the loop it writes the marker and unregisters its own job, so later runs
 * stop early. Each message is saved on its own, so one failure does not stop the others.
 */
using System.Linq.Expressions;
using EdiFabric.Core.Model.Edi.Edifact;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Common.Extensions;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Segment;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Extensions.Pollyfills;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Extensions;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Backend.Processor.Internal;

public class InkaRequeuerProcessor : BaseBackgroundProcessor<InkaRequeuerProcessor>
{
    /// <summary>
    /// Serializes built messages to strings. Only the injected constructor sets it; after the
    /// parameterless constructor it stays null and Execute throws at its null check.
    /// </summary>
    private readonly MessageHelper301 _messageHelper301;

    public InkaRequeuerProcessor(
        IServiceProvider serviceProvider,
        WorkerConfiguration workerConfiguration,
        ConfigManager configManager,
        MessageHelper301 messageHelper301,
        ILogger<InkaRequeuerProcessor> logger)
        : base(serviceProvider, workerConfiguration, configManager, logger)
    {
        _messageHelper301 = messageHelper301;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InkaRequeuerProcessor" /> class.
    /// </summary>
    public InkaRequeuerProcessor()
    {
    }

    /// <summary>
    /// Registers the specified cron tab.
    /// </summary>
    /// <param name="cronTab">The cron tab.</param>
    /// <param name="tenantName">The tenant name.</param>
    /// <returns>Hangfire Processor Id</returns>
    public static string Register(string cronTab, string tenantName)
    {
        // The job id joins the class name and the tenant, giving one recurring job per tenant;
        // registering the same tenant again reuses that id.
        var id = $"{nameof(InkaRequeuerProcessor)}_{tenantName}";
        return RegisterJob(cronTab, tenantName, TenantProcessor.DefaultQueue, id);
    }

    /// <inheritdoc />
    [SkipWhenPreviousJobIsRunning]
    public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
    {
        Logger.LogTrace(context?.BackgroundJob.Id, "Start {ProcessorName} for tenant {TenantName}", nameof(InkaRequeuerProcessor), tenantName);

        // This check is outside the try block, so a missing helper reaches Hangfire as an
        // exception instead of being only logged.
        ArgumentNullException.ThrowIfNull(_messageHelper301);
        (var validDb, var connectionStr) = await ValidateDatabaseConnection(ConfigManager, tenantName, context).ConfigureAwait(false);
        if (!validDb)
        {
            Logger.LogWarning(context?.BackgroundJob.Id, "Database connection for tenant {TenantName} is not valid.", tenantName);
            return;
        }

        try
        {
            await using var dbo = new MDKMAppDbContext().AsAsyncDisposable(out var db).ConfigureAwait(false);
            // The connection string must be set before the first query, because the context is
            // created without one.
            db.InstanceConnectionString = connectionStr;

            ArgumentNullException.ThrowIfNull(db.tMdkProgramState);
            var state = await db.tMdkProgramState
                .FirstOrDefaultAsync(p => p.PropertieName == "InkaRequeuerLastRun", cancellationToken).ConfigureAwait(false);

            // The marker is written only after a full pass, so its presence means the requeue
            // already ran for this tenant.
            if (state is not null)
            {
                Logger.LogInformation(context?.BackgroundJob.Id, "InkaRequeuerLastRun found. Last run: {LastRun} - Stopping now!", state.StateDate);
                return;
            }

            // Without an update date for this version there is no lower bound for the message
            // search, so the run ends without writing the marker and the next scheduled run tries
            // again.
            var updateDate = await db.GetUpdateDate(2024, 0, 0).ConfigureAwait(false);

            if (!updateDate.HasValue)
            {
                Logger.LogInformation(context?.BackgroundJob.Id, "No update date found for tenant {TenantName} - Requested Version: Major({Major}), Minor({Minor}), Revision({Revision})", tenantName, 2024, 0, 0);
                return;
            }

            var today = DateTime.Today;
            // Only whole days of this span are used. For example, if the update was 9.5 days
            // before today's midnight, diff.Days is 9 and the cutoff below is 9 days before today.
            var diff = today - updateDate.Value;

            ArgumentNullException.ThrowIfNull(db.KAIN_INKA_Kopf);
            // ToList loads all matching numbers before the loop, so the queries and saves inside
            // the loop run on the same context without an open reader.
            var msgList = db.KAIN_INKA_Kopf.Where(k => k.ErstellDat >= today.AddDays(-diff.Days) && k.NachrTyp == "INKA")
                .Select(k => new { k.NachrNr, k.Status }).OrderBy(i => i.NachrNr).ToList();

            foreach (var msg in msgList)
            {
                try
                {
                    Logger.LogTrace(context?.BackgroundJob.Id, "Processing INKA message. MessageId: {MessageId}", msg.NachrNr);
                    (var ediMessage, var fileName) = await MessageHelper301.BuildInkaMessage(msg.NachrNr, db, Logger, context).ConfigureAwait(false);

                    if (ediMessage is null)
                    {
                        Logger.LogWarning(context?.BackgroundJob.Id, "INKA message is null. Skipping. MessageId: {MessageId}", msg.NachrNr);
                        continue;
                    }

                    // The tenant config is read inside the loop, so an invalid tenant is logged
                    // once per message and nothing is enqueued.
                    var globalTenant = WorkerConfiguration.GetGlobalTenantConfig(tenantName, Logger);

                    if (globalTenant is null)
                    {
                        Logger.LogCritical(context?.BackgroundJob.Id, "Unable to process INKA message. Invalid tenant! Value: {Tenant}", tenantName);
                        continue;
                    }

                    ArgumentNullException.ThrowIfNull(db.tMdkInkaQueue);
                    // The duplicate check matches on MessageId alone, not on tenant. Because each
                    // item is saved right away, it also catches entries added in an earlier,
                    // interrupted run.
                    var existing = await db.tMdkInkaQueue.FirstOrDefaultAsync(q => q.MessageId == msg.NachrNr, cancellationToken).ConfigureAwait(false);

                    if (existing is not null)
                    {
                        Logger.LogInformation(context?.BackgroundJob.Id, "INKA message already exists in queue. Skipping. MessageId: {MessageId}", msg.NachrNr);
                        continue;
                    }

                    // A missing SAP config counts as Off. In that case the message goes to a file
                    // entry instead.
                    if (globalTenant.SapConfig is null || globalTenant.SapConfig.Mode == SapMode.Off)
                    {
                        Logger.LogInformation(context?.BackgroundJob.Id, "INKA ({MessageNr}) will be added with output folder {Folder}", msg.NachrNr, globalTenant.ImportService301?.Send);

                        // Build UNB
                        var unbMessage = UNB_MD.Build(ediMessage.FKT.IkAbsender_03, ediMessage.FKT.IkEmpfänger_04, DateTime.Now);

                        // A file entry has no URL and no SAP credentials; its output folder is the
                        // tenant's 301 send folder, which may be null.
                        var queueItem = new tMdkInkaQueue
                        {
                            Tenant = tenantName,
                            MessageId = msg.NachrNr,
                            Message = await _messageHelper301.WriteMessageToString(ediMessage, unbMessage, Logger).ConfigureAwait(false),
                            Url = null,
                            EnqueueTime = DateTime.Now,
                            IsTransmitted = false,
                            RepetitionCount = 0,
                            EnqueuedUserId = 6,
                            OutputFolder = globalTenant?.ImportService301?.Send,
                            FileName = fileName
                        };

                        Logger.LogInformation(context?.BackgroundJob.Id, "Adding INKA message to queue. MessageId: {MessageId}", msg.NachrNr);
                        await db.tMdkInkaQueue.AddAsync(queueItem, cancellationToken).ConfigureAwait(false);
                        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Only SAP mode On enqueues here. Any other non-Off mode skips the message
                        // without a log entry.
                        if (globalTenant.SapConfig is not null && globalTenant.SapConfig.Mode == SapMode.On)
                        {
                            Logger.LogInformation(context?.BackgroundJob.Id, "INKA ({MessageNr}) will be added to SAP queue", msg.NachrNr);

                            // Build UNB
                            var unbMessage = UNB_MD.Build(ediMessage.FKT.IkAbsender_03, ediMessage.FKT.IkEmpfänger_04, DateTime.Now);

                            // A SAP entry takes its tenant, institution, credentials and endpoint
                            // URL from the SAP config, not from the job's tenantName, and leaves
                            // OutputFolder null.
                            var dbQueue = new tMdkInkaQueue
                            {
                                Tenant = globalTenant.SapConfig.Tenant,
                                Institution = globalTenant.SapConfig.Institution,
                                Username = globalTenant.SapConfig.Username,
                                Password = globalTenant.SapConfig.Password,
                                Message = await _messageHelper301.WriteMessageToString(ediMessage, unbMessage, Logger).ConfigureAwait(false),
                                Url = globalTenant.SapConfig.InkaEndpointUrl,
                                EnqueueTime = DateTime.Now,
                                IsTransmitted = false,
                                RepetitionCount = 0,
                                EnqueuedUserId = 6,
                                OutputFolder = null,
                                FileName = fileName,
                                MessageId = msg.NachrNr
                            };

                            Logger.LogInformation(context?.BackgroundJob.Id, "Adding INKA message to SAP queue. MessageId: {MessageId}", msg.NachrNr);
                            await db.tMdkInkaQueue.AddAsync(dbQueue, cancellationToken).ConfigureAwait(false);
                            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here covers building, deduplicating or saving one message. It is
                    // logged and the loop moves on to the next number.
                    Logger.LogError(context?.BackgroundJob.Id, ex, "Error processing INKA message. MessageId: {MessageId}", msg.NachrNr);
                }
            }

            // Add ProgramState
            var programState = new tMdkProgramState
            {
                PropertieName = "InkaRequeuerLastRun",
                StateDate = DateTime.Now
            };

            // The marker is saved even if some messages failed above; those failures are not
            // retried by later runs.
            await db.tMdkProgramState.AddAsync(programState, cancellationToken).ConfigureAwait(false);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            Logger.LogInformation(context?.BackgroundJob.Id, "InkaRequeuerProcessor finished for tenant {TenantName}", tenantName);

            if (context?.BackgroundJob.Id is not null)
            {
                Logger.LogInformation(context?.BackgroundJob.Id, "Removing job from Hangfire. JobId: {JobId}", context.BackgroundJob.Id);
                // Removing the job ends the schedule for this tenant. Without a background job id,
                // as in a direct call, the job stays registered and later runs stop at the marker
                // check.
                UnregisterJob(context?.BackgroundJob.Id);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so Hangfire records the run as successful. If
            // the failure came before the marker was saved, the next scheduled run repeats the
            // pass, and messages already queued are skipped by the duplicate check.
            Logger.LogError(context?.BackgroundJob.Id, ex, "Error in {ProcessorName} for tenant {TenantName}", nameof(InkaRequeuerProcessor), tenantName);
        }
    }
}
