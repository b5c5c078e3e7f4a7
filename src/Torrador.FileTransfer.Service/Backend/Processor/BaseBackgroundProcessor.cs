using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Hangfire;
using Hangfire.Server;
using Hangfire.Storage;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Backend.Processor
{
    /// <summary>
    /// Abstract base class for background processors that handle recurring jobs.
    /// </summary>
    public abstract class BaseBackgroundProcessor<T> : IBackgroundProcessor, IDisposable where T : BaseBackgroundProcessor<T>, new()
    {
        /// <summary>
        /// Constructor for dependency injection.
        /// </summary>
        protected BaseBackgroundProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, ILogger logger)
        {
            ServiceProvider = serviceProvider;
            WorkerConfiguration = workerConfiguration;
            ConfigManager = configManager;
            Logger = logger;
        }

        /// <summary>
        /// Parameterless constructor used when a recurring job creates the processor to run Execute().
        /// </summary>
        protected BaseBackgroundProcessor()
        { }

        /// <summary>
        /// Main method to execute the background job logic.
        /// </summary>
        /// <param name="context">The context of the job execution.</param>
        /// <param name="tenantName">The name of the tenant to process.</param>
        /// <param name="cancellationToken">Token to signal cancellation of the job.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public abstract Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken);

        protected IServiceProvider ServiceProvider { get; }

        protected WorkerConfiguration WorkerConfiguration { get; }

        protected ConfigManager ConfigManager { get; }

        protected ILogger Logger { get; }

        /// <summary>
        /// Builds a unique job ID for global jobs.
        /// </summary>
        /// <returns>A string representing the unique job ID.</returns>
        public static string BuildProcessGlobalJobId()
        {
            // The id is the processor's type name without namespace plus "_Global", e.g.
            // "FooProcessor_Global". Two processors with the same class name in different
            // namespaces therefore share one id.
            return typeof(T).Name + "_Global";
        }

        /// <summary>
        /// Builds a unique job ID for a tenant-specific job.
        /// </summary>
        /// <param name="tenantName">The name of the tenant.</param>
        /// <returns>A string representing the unique job ID.</returns>
        public static string BuildProcessJobId(string tenantName)
        {
            // For example, "FooProcessor_TenantA". A tenant literally named "Global" produces the
            // same id as BuildProcessGlobalJobId, so the two registrations would overwrite each
            // other.
            return typeof(T).Name + "_" + tenantName;
        }

        /// <summary>
        /// Registers a recurring job with the specified parameters for a given tenant.
        /// </summary>
        /// <param name="pollingInterval">The interval at which the job should be triggered.</param>
        /// <param name="tenantName">The name of the tenant associated with the job.</param>
        /// <param name="queueName">The name of the queue where the job should be enqueued.</param>
        /// <param name="jobId">The unique identifier for the job.</param>
        /// <returns>The unique identifier for the registered job.</returns>
        protected static string RegisterJob(TimeSpan pollingInterval, string tenantName, string queueName, string jobId = "")
        {
            // A null or empty jobId falls back to the tenant-derived id, so callers only pass one
            // when they need several jobs per tenant.
            jobId = string.IsNullOrEmpty(jobId) ? BuildProcessJobId(tenantName) : jobId;
            // Hangfire stores this call expression and replays it with the parameterless
            // constructor, which is why T needs new(). On that instance ServiceProvider, Logger
            // and the other properties stay null. Hangfire fills in the PerformContext and
            // CancellationToken arguments at run time. AddOrUpdate replaces any existing job with
            // the same id, and the schedule is read in the server's local time zone.
            RecurringJob.AddOrUpdate(jobId, queueName, () => new T().Execute(null!, tenantName, CancellationToken.None), () => CronInfo.ConvertFromPeriodRecurrence(pollingInterval).CronExpression, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            return jobId;
        }

        /// <summary>
        /// Registers a recurring job with the specified parameters for a given tenant.
        /// </summary>
        /// <param name="crontab">The crontab expression defining the schedule for the job.</param>
        /// <param name="tenantName">The name of the tenant associated with the job.</param>
        /// <param name="queueName">The name of the queue where the job should be enqueued.</param>
        /// <param name="jobId">The unique identifier for the job.</param>
        /// <returns>The unique identifier for the registered job.</returns>
        protected static string RegisterJob(string crontab, string tenantName, string queueName, string jobId = "")
        {
            jobId = string.IsNullOrEmpty(jobId) ? BuildProcessJobId(tenantName) : jobId;
            // The crontab string is passed to Hangfire as given, without any validation.
            RecurringJob.AddOrUpdate(jobId, queueName, () => new T().Execute(null!, tenantName, CancellationToken.None), () => new CronInfo(crontab).CronExpression, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            return jobId;
        }

        /// <summary>
        /// Unregisters a Hangfire recurring job by its last job ID.
        /// </summary>
        /// <param name="jobId">The last job ID of the recurring job to unregister.</param>
        protected static void UnregisterJob(string jobId)
        {
            // An empty id could only match recurring jobs that have never run, so it is ignored.
            if (string.IsNullOrEmpty(jobId))
            {
                return;
            }

            // This matches on LastJobId, the id of the most recent background job a recurring job
            // created, not on the recurring job's own id. A recurring id passed here matches
            // nothing.
            using var connection = JobStorage.Current.GetConnection();
            foreach (RecurringJobDto? job in connection.GetRecurringJobs())
            {
                if (job.LastJobId == jobId)
                {
                    // Unregister the job
                    RecurringJob.RemoveIfExists(job.Id);
                    // Only the first recurring job whose last run has this id is removed.
                    break;
                }
            }
        }

        /// <summary>
        /// Registers a recurring job with the specified cron expression and tenant name.
        /// </summary>
        /// <param name="cronExpression">The cron expression defining the schedule for the job.</param>
        /// <param name="tenantName">The name of the tenant associated with the job.</param>
        /// <returns>The unique identifier for the registered job.</returns>
        protected static string RegisterJob(string cronExpression, string tenantName)
        {
            var jobId = BuildProcessJobId(tenantName);
            // Unlike the other overloads, this one uses Hangfire's default queue and always
            // derives the id from the tenant.
            RecurringJob.AddOrUpdate(jobId, () => new T().Execute(null!, tenantName, CancellationToken.None), () => CronInfo.ConvertFromCronExpression(cronExpression).CronExpression, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            return jobId;
        }

        /// <summary>
        /// Registers a global recurring job with the specified polling interval.
        /// </summary>
        /// <param name="pollingInterval">The interval at which the job should be triggered.</param>
        /// <returns>The unique identifier for the registered global job.</returns>
        protected static string RegisterGlobalJob(TimeSpan pollingInterval)
        {
            var jobId = BuildProcessGlobalJobId();
            // Global jobs receive the literal tenant name "Global".
            RecurringJob.AddOrUpdate(jobId, () => new T().Execute(null!, "Global", CancellationToken.None), () => CronInfo.ConvertFromPeriodRecurrence(pollingInterval).CronExpression, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            return jobId;
        }

        /// <summary>
        /// Checks if the given path is local and handles any exceptions.
        /// </summary>
        /// <param name="path">The file path to check.</param>
        /// <returns>
        /// True if the path is local, false if not, or null if an exception occurs.
        /// </returns>
        protected bool? CheckLocalPath(string path)
        {
            // A null result means the check threw, which callers can tell apart from a plain
            // false.
            try
            {
                return FileHelper.IsLocalPath(path);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Validates the database connection for a specified tenant using the provided configuration and logging context.
        /// </summary>
        /// <param name="configManager">The configuration manager used to read database connection settings.</param>
        /// <param name="tenantName">The name of the tenant whose database connection is to be validated.</param>
        /// <param name="context">The Hangfire context used for logging purposes. Optional and can be null.</param>
        /// <returns>A tuple containing a boolean indicating whether the validation succeeded and the connection string if successful.</returns>
        protected async Task<(bool IsValid, string ConnectionString)> ValidateDatabaseConnection(ConfigManager configManager, string tenantName, PerformContext context = null)
        {
            // Every failure path returns this value, so callers must check IsValid before using
            // the empty connection string.
            var failed = (false, string.Empty);
            try
            {
                // The config file is re-read on every call, so connection edits take effect
                // without a restart.
                configManager.ReadConfigFile();
                // The name match is exact and case-sensitive; if names are duplicated, only the
                // first entry is used.
                var databaseConnection = configManager.GetConnectionsLst().FirstOrDefault(c => c.Name == tenantName);
                if (databaseConnection == null)
                {
                    // The context is optional; without it, the entry is logged with a null job id.
                    Logger.LogError(context?.BackgroundJob.Id, "Database connection for Tenant '{TenantName}' is not found in configuration!", tenantName);
                    return failed;
                }

                var connectionString = DatabaseConnectionHelper.BuildConnectionString(databaseConnection);
                if (!string.IsNullOrEmpty(connectionString))
                {
                    await using var dbContext = new MDKMAppDbContext().AsAsyncDisposable(out var dbContextVar).ConfigureAwait(false);
                    // The connection string must be set before any database access below.
                    dbContextVar.InstanceConnectionString = connectionString;
                    try
                    {
                        // CanConnectAsync can either return false or throw, and both cases are
                        // reported as an unreachable database.
                        var canConnect = await dbContextVar.Database.CanConnectAsync().ConfigureAwait(false);
                        if (!canConnect)
                        {
                            Logger.LogError(context?.BackgroundJob.Id, "Database connection for Tenant '{TenantName}' is not valid! Unable to connect to database!", tenantName);
                            return failed;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(context?.BackgroundJob.Id, ex, "Database connection for Tenant '{TenantName}' is not valid! Unable to connect to database!", tenantName);
                        return failed;
                    }

                    return (true, connectionString);
                }

                Logger.LogError(context?.BackgroundJob.Id, "Database connection for Tenant '{TenantName}' is not valid in configuration! Unable to build connection string!", tenantName);
                return failed;
            }
            catch (Exception ex)
            {
                Logger.LogError(context?.BackgroundJob.Id, ex, "ValidateDatabaseConnection failed for tenant {TenantName}", tenantName);
                return failed;
            }
        }

        /// <summary>
        /// Releases the processor and suppresses its finalization.
        /// </summary>
        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
