/*
 * Runs as a background job that finds which configured tenant databases still lack statistics for
 * a target quarter, downloads one statistics workbook for that quarter through the campus license
 * manager, and imports it into each of those tenants. The quarter and year come from DateFunctions
 * and are moved one quarter forward in quarter-end months. A first loop only checks each tenant
 * and fills a list. The single download, a temporary file copy and a second import loop then run
 * only if that list is non-empty. Per-tenant import errors are logged and skipped, and any other
 * error is logged and swallowed by the outer handler.
 */
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.CampusLicense.Manager.Client;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Common.Utils;
using Torrador.MDKM.Database;
using Torrador.Statistics.Importer;
using Serilog.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torrador.FileTransfer.Service.Backend.Processor.Campus
{
    public class MdmStatisticsUpdaterProcessor : BaseBackgroundProcessor<MdmStatisticsUpdaterProcessor>
    {
        public MdmStatisticsUpdaterProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, ILogger<MdmStatisticsUpdaterProcessor> logger)
            : base(serviceProvider, workerConfiguration, configManager, logger)
        {

        }
        public MdmStatisticsUpdaterProcessor() : base()
        {
        }

        /// <summary>
        /// Returns whatever RegisterGlobalJob yields for the given polling interval.
        /// </summary>
        public static string Register(TimeSpan pollingInterval)
        {

            return RegisterGlobalJob(pollingInterval);
        }

        [SkipWhenPreviousJobIsRunning]
        #pragma warning disable S5034
        public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
        {
            // Naming the thread and pushing the Instance property makes every log entry written
            // during this run carry the tenant name.
            Thread.CurrentThread.Name = $"MdmCampusLicenseProcessor_{tenantName}";
            using var tenantLogging = LogContext.PushProperty("Instance", tenantName);

            try
            {
                #region Variables
                // Built from the worker's proxy settings and used only later, to fetch the
                // statistics file.
                MdmCampusLicenseManager licenseManager = new MdmCampusLicenseManager(WorkerConfiguration.ProxyUrl, WorkerConfiguration.ProxyUser, WorkerConfiguration.ProxyPassword, WorkerConfiguration.UseSystemProxy);

                
                
                // A null app path throws here, before any database work; the outer catch logs it
                // and the run ends.
                Torrador.MDKM.Common.Extensions.Pollyfills.ArgumentNullException.ThrowIfNull(WorkerConfiguration.MDKMAppPath, "WorkerConfiguration.MDKMAppPath");


                // Reloads the config file so the connection list enumerated below matches its
                // current contents.
                ConfigManager.ReadConfigFile();
                // A configured StatisticsUpdateTime replaces the current clock, so a fixed date
                // can select the quarter.
                var consideredQuarterAndYear = DateFunctions.GetConsideredQuarterAndYear(WorkerConfiguration.StatisticsUpdateTime ?? DateTime.Now);
                var quarter = consideredQuarterAndYear.quarter;
                var year = consideredQuarterAndYear.year;

                var statisticsUpdateTime = WorkerConfiguration.StatisticsUpdateTime;

                // In months 3, 6, 9 and 12 the target moves one quarter ahead, for example quarter
                // 4 of year Y becomes quarter 5, which wraps to quarter 1 of Y+1.
                if ((statisticsUpdateTime?.Value ?? DateTime.Now).Month is 3 or 6 or 9 or 12)
                {

                    quarter++;
                    if (quarter > 4)
                    {
                        quarter = 1;
                        year++;
                    }
                }

                // Holds connection name and connection string pairs for tenants that pass the
                // check, so the file is downloaded once for all of them.
                var tenantConnectionStrings = new List<KeyValuePair<string, string>>();

                #endregion Variables

                foreach (var connection in ConfigManager.GetConnectionsLst())
                {


                    var connectionString = DatabaseConnectionHelper.BuildConnectionString(connection);

                    // A tenant without a usable connection string gets a warning and is left out
                    // of the import.
                    if (string.IsNullOrEmpty(connectionString))
                    {
                        Logger.LogWarning(context?.BackgroundJob.Id, "Connection string was null or empty for tenant: {ConnectionName}", connection.Name);
                        continue;
                    }

                    // A fresh context per tenant, disposed at the end of each loop iteration by
                    // await using.
                    await using var dbContext = new MDKMAppDbContext().AsAsyncDisposable(out var db).ConfigureAwait(false);

                    db.InstanceConnectionString = connectionString;

                    await using var command = db.Database.GetDbConnection().CreateCommand();

                    // Year and quarter are integers, so the interpolation yields numeric literals.
                    command.CommandText = $"SELECT Count(*) FROM tmdkStatistics WHERE Year = {year} AND Quarter = {quarter}";

                    ArgumentNullException.ThrowIfNull(command.Connection, "Command connection was null");
                    await command.Connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                    // A null result makes the comparison below false, so that tenant is queued for
                    // import.
                    var statisticsCount = (int?)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

                    await command.Connection.CloseAsync().ConfigureAwait(false);

                    // Tenants that already have rows are skipped unless ForceUpdateStatistics is
                    // exactly true; a null flag counts as false.
                    if (statisticsCount > 0 && WorkerConfiguration.ForceUpdateStatistics != true)
                    {
                        Logger.LogInformation(context?.BackgroundJob.Id,
                            "Statistics already exists in database. Use appSettings to enable force overwrite! Tenant: {ConnectionName}",
                            connection.Name);
                        continue;
                    }

                    if (WorkerConfiguration.ForceUpdateStatistics == true)
                    {
                        Logger.LogWarning(context?.BackgroundJob.Id,
                            "Force update statistics is enabled. Overwriting existing statistics. Tenant: {ConnectionName}",
                            connection.Name);
                    }
                    tenantConnectionStrings.Add(new KeyValuePair<string, string>(connection.Name, connectionString));
                }

                // Cancellation after the check loop ends the run before anything is downloaded.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (tenantConnectionStrings.Any())
                {

                    // The downloaded stream is disposed when this block ends, after every tenant
                    // has been processed.
                    await using var statsFile = await licenseManager.GetStatisticsFile(year, quarter).ConfigureAwait(false);


                    if (statsFile == null)
                    {
                        Logger.LogWarning(context?.BackgroundJob.Id, "Statistics file was null for year: {Year} and quarter: {Quarter}", year, quarter);
                        return;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The name has second precision and a 12-hour clock, so an earlier file can
                    // share it. An existing file is deleted first, and a failed delete is logged
                    // and rethrown to the outer handler, which ends the run.
                    var tempFileName = Path.Combine(WorkerConfiguration.TempDirectory, "Statistics" + DateTime.Now.ToString("yyyyMMdd_hhmmss") + ".xlsx");

                    if (!Directory.Exists(WorkerConfiguration.TempDirectory))
                    {
                        Directory.CreateDirectory(WorkerConfiguration.TempDirectory);
                    }

                    if (File.Exists(tempFileName))
                    {
                        try
                        {
                            File.Delete(tempFileName);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(context?.BackgroundJob.Id, ex, "Error while deleting temporary file: {TempPath}", tempFileName);
                            throw;
                        }
                    }

#pragma warning disable S1121
                    // If the copy fails, the partial file is removed and the exception goes on to
                    // the outer handler, so no tenant is imported.
                    try
                    {
                        await using (var tmpFileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write))
                        {
                            await statsFile.CopyToAsync(tmpFileStream, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        File.Delete(tempFileName);
                        throw;
                    }

                    // Each tenant opens its own read stream on the temporary file, so every import
                    // reads the workbook from the start.
                    foreach (var tenantConnectionString in tenantConnectionStrings)
                    {
                        // Cancellation stops the remaining tenants, but the temporary file is
                        // still deleted after the loop.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        try
                        {
                            await using (var fileStream = new FileStream(tempFileName, FileMode.Open, FileAccess.Read))
                            {
                                await using var dbContext_tenants =
                                    new MDKMAppDbContext().AsAsyncDisposable(out var db_tenants).ConfigureAwait(false);

                                db_tenants.InstanceConnectionString = tenantConnectionString.Value;

                                // The nullable force flag is passed as a plain bool, true only
                                // when it is set to true.
                                await SqlStatisticsUpdater.Execute(db_tenants, fileStream, year, quarter,Logger, WorkerConfiguration.ForceUpdateStatistics == true, cancellationToken).ConfigureAwait(false);
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failure is logged with the tenant name, and the loop continues
                            // with the next tenant.
                            Logger.LogError(context?.BackgroundJob.Id, ex, "Error while updating statistics for tenant: {ConnectionName}", tenantConnectionString.Key);
                        }
                    }
#pragma warning restore S1121

                    // A failure here is only logged, so statistics already imported are not
                    // reported as a failed run.
                    try
                    {
                        File.Delete(tempFileName);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(context?.BackgroundJob.Id, ex, "Error while deleting temporary file: {TempPath}", tempFileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and swallows every error not handled above, so no exception leaves Execute.
                Logger.LogError(context?.BackgroundJob.Id, ex, "An error occurred during MdmStatisticsUpdaterProcessor.Execute()");
            }
            finally
            {
                // Forces a garbage collection after every run, whether it succeeded or failed.
                GC.Collect();
            }



        }

    }
}
