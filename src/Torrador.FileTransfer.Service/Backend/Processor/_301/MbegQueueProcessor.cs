/*
 * Runs as a recurring Hangfire job for each tenant and passes MBEG queue rows that have not been
 * transmitted to the queue manager. Register schedules the job. Execute first checks the Edifact
 * token through MessageHelper301. It then rereads the config file to find the tenant's connection,
 * opens a database context on it, and loads every row whose IsTransmitted is null or false. Each
 * row is handed to the queue manager and saved back one at a time. Errors are logged with the job
 * id and rethrown.
 */
#region

using Hangfire;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;
using Serilog.Context;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace Torrador.FileTransfer.Service.Backend.Processor._301;

public class MbegQueueProcessor : BaseBackgroundProcessor<MbegQueueProcessor>
{
  private IMbegQueueManager MbegQueueManager { get; }

  protected MessageHelper301 MessageHelper301 { get; private set; }

  public MbegQueueProcessor(
    IServiceProvider serviceProvider,
    Configuration.WorkerConfiguration workerConfiguration,
    ConfigManager configManager,
    IMbegQueueManager mbegQueueManager,
    MessageHelper301 messageHelper301,
    ILogger<MbegQueueProcessor> logger)
    : base(serviceProvider, workerConfiguration, configManager, logger)
  {
    this.MbegQueueManager = mbegQueueManager;
    this.MessageHelper301 = messageHelper301;
  }

  /// <summary>
  /// Leaves both properties null, so Execute treats the missing MessageHelper301 as an invalid
  /// token and returns without doing any work.
  /// </summary>
  public MbegQueueProcessor()
  {
  }

  public static string Register(TimeSpan pollingInterval, string queueName, string tenantName)
  {
    return RegisterJob(pollingInterval, tenantName, queueName);
  }

  [SkipWhenPreviousJobIsRunning]
  public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
  {
    Thread.CurrentThread.Name = "InkaQueueProcessor_" + tenantName;

    using (LogContext.PushProperty("Instance", tenantName))
    {
      try
      {
        var isTokenValid = this.MessageHelper301 is not null
                           && await this.MessageHelper301.IsEdifactTokenValid(this.Logger).ConfigureAwait(false);

        if (!isTokenValid)
        {
          this.Logger.LogError(context?.BackgroundJob.Id, "Edifact Token is invalid. MBEG-Queue process will be aborted. Please check internet connection and proxy settings!");

          return;
        }

        // The config is reread on every run, so changes to the connection list apply from the next
        // run on. A tenant name with no matching connection ends the run without logging.
        this.ConfigManager.ReadConfigFile();
        var instance = ConfigManager.GetConnectionsLst().FirstOrDefault(c => c.Name == tenantName);

        if (instance == null)
        {
          return;
        }

        var connectionString = DatabaseConnectionHelper.BuildConnectionString(instance);

        await using var dbContextDisposable = new MDKMAppDbContext().AsAsyncDisposable(out var dbContext).ConfigureAwait(false);

        // Set before the query so that the load and the saves go to this tenant's database.
        dbContext.InstanceConnectionString = connectionString;

        var queueStatementsToProcessing = await dbContext.tMdkMbegQueue
          .Where(q => q.IsTransmitted == null || !q.IsTransmitted.Value)
          .ToListAsync(cancellationToken)
          .ConfigureAwait(false);

        foreach (var mbegQueue in queueStatementsToProcessing)
        {
          await this.MbegQueueManager.Enqueue(mbegQueue)
                    .ConfigureAwait(false);

          dbContext.tMdkMbegQueue.Update(mbegQueue);

          // Saving after each row keeps the saved state of earlier rows even if a later Enqueue or
          // save throws and ends the loop.
          await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
      }
      catch (Exception e)
      {
        this.Logger.LogError(context?.BackgroundJob.Id, e, "MbegQueueProcessor::Execute exit because of an error");

        // Rethrowing lets Hangfire record the run as failed after the error has been logged.
        throw;
      }
    }
  }
}
