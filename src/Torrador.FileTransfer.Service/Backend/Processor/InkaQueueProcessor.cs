/*
 * Runs as a per-tenant Hangfire job that pushes untransmitted INKA queue rows from the tenant
 * database to IInkaQueueManager.Enqueue. First it requires a valid Edifact token from
 * MessageHelper301. It then rereads the configuration and finds the tenant's connection by name.
 * Each pending row is enqueued in turn. The matching KAIN_INKA_Kopf header gets a state code from
 * the outcome, and both records are saved before the next row.
 */
using Hangfire.Server;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;
using Torrador.Hangfire.Extensions;
using Microsoft.EntityFrameworkCore;
using Serilog.Context;


namespace Torrador.FileTransfer.Service.Backend.Processor
{
    public class InkaQueueProcessor : BaseBackgroundProcessor<InkaQueueProcessor>
    {
        private IInkaQueueManager InkaQueueManager { get; }


        public InkaQueueProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, IInkaQueueManager inkaQueueManager, MessageHelper301 messageHelper301, ILogger<InkaQueueProcessor> logger)
            : base(serviceProvider, workerConfiguration, configManager, logger)
        {
            InkaQueueManager = inkaQueueManager;
            MessageHelper301 = messageHelper301;
        }

        /// <summary>
        /// Built this way, MessageHelper301 and InkaQueueManager stay null; Execute's null check on
        /// MessageHelper301 ends the run before InkaQueueManager is touched.
        /// </summary>
        public InkaQueueProcessor()
        {
            // for hangfire
        }

        protected MessageHelper301 MessageHelper301 { get; private set; }

        public static string Register(TimeSpan pollingInterval, string queueName, string tenantName)
        {
            return RegisterJob(pollingInterval, tenantName, queueName, string.Empty);
        }

        [SkipWhenPreviousJobIsRunning]
        public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
        { 
            // The thread name and the Serilog "Instance" property carry the tenant, so every log
            // line in this run can be told apart per tenant.
            Thread.CurrentThread.Name = $"InkaQueueProcessor_{tenantName}";
            using (LogContext.PushProperty("Instance", tenantName))
            {
                try
                {
                    // A missing helper and an invalid token are handled alike: the run is logged
                    // as an error and ends before any database access.
                    if (MessageHelper301 is null || !await MessageHelper301.IsEdifactTokenValid(Logger).ConfigureAwait(false))
                    {
                        Logger.LogError(context?.BackgroundJob.Id, "Edifact Token is invalid. INKA-Queue process will be aborted. Please check internet connection and proxy settings!");
                        return;
                    }
                    // read tenant config again to receive changed configuration
                    ConfigManager.ReadConfigFile();
                    // Get Tenant-Config 
                    var connection = ConfigManager.GetConnectionsLst().FirstOrDefault(c => c.Name == tenantName);
                    // A tenant name with no matching connection ends the run silently, with
                    // nothing logged.
                    if (connection is null)
                    {
                        return;
                    }
                    var connectionString = DatabaseConnectionHelper.BuildConnectionString(connection);
                    await using var dbContextDisposable = new MDKMAppDbContext().AsAsyncDisposable(out MDKMAppDbContext dbContext).ConfigureAwait(false);
                    dbContext.InstanceConnectionString = connectionString;
                    // enqueue new messages
                    var newQueue = await dbContext.tMdkInkaQueue.Where(q => q.IsTransmitted == null || !q.IsTransmitted.Value).ToListAsync(cancellationToken).ConfigureAwait(false);
                    foreach (var inkaQueue in newQueue)
                    {
                        var success = await InkaQueueManager.Enqueue(inkaQueue, tenantName).ConfigureAwait(false);


                        // The header is matched by NachrNr against the queue row's MessageId; when
                        // none exists only the queue row is saved.
                        var inkaKopf = await dbContext.KAIN_INKA_Kopf.FirstOrDefaultAsync(_ => _.NachrNr == inkaQueue.MessageId, cancellationToken).ConfigureAwait(false);
                        if (inkaKopf != null)
                        {
                            // For example, a successful enqueue gives 10. A failure where both
                            // OutputFolder and FileName are non-empty gives 30. A failure with
                            // either of them empty gives 40.
                            inkaKopf.MsgState = success ? 10 : (!string.IsNullOrEmpty(inkaQueue.OutputFolder) && !string.IsNullOrEmpty(inkaQueue.FileName)) ? 30 : 40;
                            dbContext.KAIN_INKA_Kopf.Update(inkaKopf);
                        }

                        // Update marks the whole queue row as modified, so its current in-memory
                        // values are written on save.
                        dbContext.tMdkInkaQueue.Update(inkaQueue);

                        // Saving once per row keeps the rows already processed when a later row
                        // throws.
                        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is rethrown after logging, so Hangfire records the job run as
                    // failed.
                    Logger.LogError(context?.BackgroundJob.Id, ex, $"{nameof(InkaQueueProcessor)}::{nameof(Execute)} exit because of an error");
                    throw;
                }
            }
        }
    }
}
