/*
 * Deletes a tenant's records older than a configured number of days from two log tables, from the
 * Hangfire job queue and from matching Hangfire hash entries. Execute checks the tenant's
 * connection, opens a database context on it and confirms it can connect. It then runs the log
 * cleanup and after it the Hangfire cleanup, both with the same day limit. Each helper logs and
 * rethrows its errors, so a failure in the log cleanup skips the Hangfire cleanup and fails the
 * job through Execute's rethrow.
 */
using System.Data;

using Hangfire.Server;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.MDKM.Common.Config;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Backend.Processor.Internal;

public class CleanUpProcessor : BaseBackgroundProcessor<CleanUpProcessor>
{
    public CleanUpProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, ILogger<CleanUpProcessor> logger) : base(serviceProvider, workerConfiguration, configManager, logger)
    {
    }

    public CleanUpProcessor()
    {

    }

    /// <summary>
    /// Builds a registration name from the tenant, so each tenant gets its own cron-scheduled job
    /// on the default tenant queue, and returns RegisterJob's result.
    /// </summary>
    public static string Register(string cronTab, string tenantName)
    {
        var registrationName = $"CleanUpProcessor_{tenantName}";

        return RegisterJob(cronTab, tenantName, queueName: TenantProcessor.DefaultQueue, registrationName);
    }

    [SkipWhenPreviousJobIsRunning]
    public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
    {
        Logger.LogTrace(context?.BackgroundJob.Id,"Start CleanUpProcessor for tenant {TenantName}",tenantName);
        // An invalid connection ends the run with an information log and no error, so the job does
        // not fail.
        var validDb = await ValidateDatabaseConnection(ConfigManager, tenantName, context).ConfigureAwait(false);
        if (!validDb.IsValid)
        {
            Logger.LogInformation(context?.BackgroundJob.Id, "Database connection for tenant {TenantName} is not valid.",tenantName);
            return;
        }
        try
        {
            await using var dbDisposable = new MDKMAppDbContext().AsAsyncDisposable(out var db).ConfigureAwait(false);
            // The validated connection string must be set before CanConnectAsync and the cleanup
            // queries use the context.
            db.InstanceConnectionString = validDb.ConnectionString;
            
            if (!await db.Database.CanConnectAsync(cancellationToken).ConfigureAwait(false))
            {
                Logger.LogError(context?.BackgroundJob.Id,
                    "Database connection for tenant {TenantName} is not valid.", tenantName);
                return;
            }
            // The same limit is used for both cleanups.
            var numberOfDays = WorkerConfiguration.CleanUpDaysLimit;
            await CleanUpTransferServiceLogs(db, numberOfDays, context).ConfigureAwait(false);
            await CleanUpHangfire(db, numberOfDays, context).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.LogError(context?.BackgroundJob.Id, e, "CleanUpProcessor aborted for tenant {TenantName}", tenantName);
            // Rethrowing lets the scheduler record the run as failed after the tenant-tagged error
            // is logged.
            throw;
        }
    }

    private async Task CleanUpTransferServiceLogs(DbContext db, int numberOfDays, PerformContext? context = null)
    {
        try
        {
            // The cutoff is today's local date minus the limit. For example, with 30 days, rows
            // dated 31 or more days ago are deleted, while rows from exactly 30 days ago are kept,
            // because the comparison is strict and the timestamp is cast to a whole date.
            var date = DateTime.Now.AddDays(-1 * numberOfDays).ToString("yyyy-MM-dd");
            // The existence check lets the delete run only when the table is present, so a tenant
            // without this table produces no SQL error.
            var sql = "IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Log' AND TABLE_NAME = 'TorradorFileTransferService'))" +
                      $"BEGIN delete from Log.TorradorFileTransferService where cast (TimeStamp as Date) < '{date}'" +
                      "END";
            var res = await db.Database.ExecuteSqlRawAsync(sql).ConfigureAwait(false);
            Logger.LogInformation(context?.BackgroundJob.Id, "CleanUpTransferServiceLogs: {Res} logs in Log.TorradorFileTransferService are deleted", res);

            sql = "IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Log' AND TABLE_NAME = 'TorradorFileTransferBackend'))" +
                  $"BEGIN delete from Log.TorradorFileTransferBackend where cast (TimeStamp as Date) < '{date}'" +
                  "END";
            res = await db.Database.ExecuteSqlRawAsync(sql).ConfigureAwait(false);
            Logger.LogInformation(context?.BackgroundJob.Id,
                "CleanUpTransferServiceLogs: {Res} logs in Log.TorradorFileTransferBackend are deleted", res);
        }
        catch (Exception e)
        {
            Logger.LogError(context?.BackgroundJob.Id, e, "CleanUpTransferServiceLogs failed");
            throw;
        }
    }

    private async Task CleanUpHangfire(DbContext db, int numberOfDays, PerformContext? context = null)
    {
        try
        {
            var sql = "SELECT 1 FROM sys.schemas WHERE [name] = 'Hangfire'";
            // The query returns one row per schema named Hangfire, so a count of zero means the
            // schema is absent.
            var res = db.Database.SqlQueryRaw<int>(sql).ToList().Count;
            if (res == 0)
            {
                Logger.LogError(context?.BackgroundJob.Id, "CleanUpTransferServiceLogs: Hangfire schema is not found");
                return;
            }

            var date = DateTime.Now.AddDays(-1 * numberOfDays).ToString("yyyy-MM-dd");
            // Selects the ids of jobs created before the cutoff day, using the same local cutoff
            // as the log cleanup.
            sql = $"select Id from Hangfire.[Job] where cast(CreatedAt as Date) < '{date}'";
            var jobs = db.Database.SqlQueryRaw<long>(sql).ToList();
            // Each id is quoted and joined, so jobs 5 and 7 become '5','7' for the IN list below.
            var ids = string.Join(",", jobs.Select(j => $"'{j}'"));

            // Returning here also avoids running an empty IN () list, which would not be valid
            // SQL.
            if (jobs.Count == 0)
            {
                Logger.LogInformation(context?.BackgroundJob.Id, "CleanUpTransferServiceLogs: No logs before {Date} in Hangfire.[Job] are found", date);
                return;
            }

            // Only queue rows for the selected jobs are deleted here, and the Job rows themselves
            // are not touched by this method.
            sql = $"delete from Hangfire.[JobQueue] where JobId in ({ids})";
            res = await db.Database.ExecuteSqlRawAsync(sql).ConfigureAwait(false);
            Logger.LogInformation(context?.BackgroundJob.Id, "CleanUpTransferServiceLogs: {Res} logs in Hangfire.[JobQueue] are deleted", res);

            // res is reset so that it sums the rows deleted by the per-job hash deletes.
            res = 0;
            foreach (var j in jobs)
            {
                // The LIKE pattern matches hash keys that start with Logger_Seq_ and end with
                // JobId= and the job id. For example, job 42 matches Logger_Seq_X_JobId=42.
                sql = $"delete from Hangfire.[Hash] where [Key] like 'Logger_Seq_%_JobId={j}'";
                res += await db.Database.ExecuteSqlRawAsync(sql).ConfigureAwait(false);
            }
            Logger.LogInformation(context?.BackgroundJob.Id, "CleanUpTransferServiceLogs: {Res} logs in Hangfire.[Hash] are deleted", res);
        }
        catch (Exception e)
        {
            Logger.LogError(context?.BackgroundJob.Id, e, "CleanUpTransferServiceLogs failed");
            throw;
        }
    }
}
