/*
 * Keeps the Hangfire recurring jobs for every configured database connection in line with the
 * current worker configuration and with an XML file of LePortal search requests. On construction
 * it deletes processing and scheduled jobs, starts watching the XML file and registers the static
 * processors, which in turn loads the dynamic LePortal jobs unless the worker is disabled. Static
 * and dynamic job ids are tracked in two separate lists. A configuration reload swaps the shared
 * Configuration and rebuilds everything, while file events rebuild only the dynamic jobs under a
 * one-slot semaphore.
 */
using System.Diagnostics;
using System.Net;
using System.Xml.Serialization;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Torrador.FileTransfer.Service.Backend.Processor._301;
using Torrador.FileTransfer.Service.Backend.Processor.Amondis;
using Torrador.FileTransfer.Service.Backend.Processor.Campus;
using Torrador.FileTransfer.Service.Backend.Processor.Internal;
using Torrador.FileTransfer.Service.Backend.Processor.LePortal;
using Torrador.FileTransfer.Service.Common.Extensions;
using Torrador.FileTransfer.Service.Common.FileModels;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Extensions.Pollyfills;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Common.Licensing;
using Torrador.MDKM.Common.Service.Interfaces;
using Torrador.MDKM.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Torrador.FileTransfer.Service.Backend.Processor;

public class TenantProcessor : IDisposable
{
    #region Constructors

    public TenantProcessor(IServiceProvider serviceProvider, ConfigManager configManager,
        ILogger<TenantProcessor> logger, IConfigurationMonitor configurationMonitor, MessageHelper301 messageHelper301,
        IMdmCampusLicenseService mdmCampusLicenseService)
    {
        ServiceProvider = serviceProvider;
        // The scope is kept in _serviceScope and disposed in Dispose, so the WorkerConfiguration
        // resolved from it lives as long as this processor.
        _serviceScope = serviceProvider.CreateScope();
        Configuration = _serviceScope.ServiceProvider.GetRequiredService<WorkerConfiguration>();
        ConfigManager = configManager;
        Logger = logger;
        ConfigurationMonitor = configurationMonitor;
        MessageHelper301 = messageHelper301;
        MdmCampusLicenseService = mdmCampusLicenseService;

        // After this subscription a reload replaces Configuration and re-registers all jobs
        // through ConfigurationMonitorOnConfigurationReloaded.
        ConfigurationMonitor.MonitoringEnabled = true;
        ConfigurationMonitor.ConfigurationReloaded += ConfigurationMonitorOnConfigurationReloaded;

        // Runs before any registration, so processing and scheduled jobs already in storage are
        // deleted before new recurring jobs are added.
        PurgeHangfireJobs();

        InitializeFileSystemWatcher();

        // The returned task is not awaited, so the constructor can return while registration is
        // still running.
        LoadBackgroundProcessors();
    }

    #endregion

    #region Properties

    private IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Settable because a configuration reload replaces it; the file-watcher callbacks and both
    /// loaders read the current value.
    /// </summary>
    private WorkerConfiguration Configuration { get; set; }

    private ConfigManager ConfigManager { get; }

    private ILogger<TenantProcessor> Logger { get; }
    private IConfigurationMonitor ConfigurationMonitor { get; }
    public MessageHelper301 MessageHelper301 { get; }
    public IMdmCampusLicenseService MdmCampusLicenseService { get; }

    /// <summary>
    /// These queue names are passed to the Register calls: import jobs use ImportQueue, LePortal
    /// jobs use MdPortalQueue and the rest use DefaultQueue.
    /// </summary>
    public const string DefaultQueue = "default";
    public const string ImportQueue = "import";
    public const string MdPortalQueue = "mdportal";
    public static readonly List<string> AvailableQueues = new() { DefaultQueue, ImportQueue, MdPortalQueue };


    /// <summary>
    /// Resolves to config/LePortalSearchRequests.xml in the entry assembly's directory; the watcher
    /// and the dynamic loader both read it.
    /// </summary>
    public static string LePortalSearchRequestsXmlFilePath =
        Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location)!, "config",
            "LePortalSearchRequests.xml");

    private FileSystemWatcher FileSystemWatcher { get; } = new();
    private readonly IServiceScope _serviceScope;
    /// <summary>
    /// Holds the ids returned by the Register calls for static processors, so they can be removed
    /// on the next reload.
    /// </summary>
    private IList<string> BackgroundProcessors { get; } = new List<string>();
    /// <summary>
    /// Holds the ids of LePortal jobs built from the XML file; it is cleared and refilled on each
    /// dynamic load.
    /// </summary>
    private IList<string> DynamicBackgroundProcessors { get; } = new List<string>();
    /// <summary>
    /// One slot, so only one LoadDynamicBackgroundProcessors runs at a time even when watcher
    /// events and a configuration reload overlap.
    /// </summary>
    private readonly SemaphoreSlim _dynamicBackgroundProcessorsLock = new(1, 1);

    #endregion
    #region Construction

    /// <summary>
    /// Reads the full range 0 to int.MaxValue of processing and scheduled jobs from the monitoring
    /// API, collects their keys, then deletes each one.
    /// </summary>
    private static void PurgeHangfireJobs()
    {
        var toDelete = new List<string>();
        var monitoringApi = JobStorage.Current.GetMonitoringApi();
        monitoringApi.ProcessingJobs(0, int.MaxValue).ForEach(x => toDelete.Add(x.Key));
        monitoringApi.ScheduledJobs(0, int.MaxValue).ForEach(x => toDelete.Add(x.Key));
        toDelete.ForEach(x => BackgroundJob.Delete(x));
    }

    private void InitializeFileSystemWatcher()
    {
        // The watcher covers the config directory, but the exact-file filter limits events to the
        // LePortal XML file.
        FileSystemWatcher.Path = Path.GetDirectoryName(LePortalSearchRequestsXmlFilePath)!;
        FileSystemWatcher.Filter = Path.GetFileName(LePortalSearchRequestsXmlFilePath);
        FileSystemWatcher.Changed += FileSystemWatcherOnChanged;
        FileSystemWatcher.Created += FileSystemWatcherOnCreated;
        FileSystemWatcher.Deleted += FileSystemWatcherOnDeleted;
        FileSystemWatcher.EnableRaisingEvents = true;
    }

    private void FileSystemWatcherOnDeleted(object sender, FileSystemEventArgs e)
    {
        // Runs whether or not the worker is disabled, and does not take the semaphore.
        UnloadDynamicBackgroundProcessors();
    }

    private void FileSystemWatcherOnCreated(object sender, FileSystemEventArgs e)
    {
        if (Configuration.DisableMDKWorker)
        {
            return;
        }

        // Waits 2000 ms before loading. One save can raise several events, each of which schedules
        // its own reload, and the semaphore makes those reloads run one after another.
        Task.Delay(2000).ContinueWith((_) => LoadDynamicBackgroundProcessors());
    }

    private void FileSystemWatcherOnChanged(object sender, FileSystemEventArgs? e)
    {
        if (Configuration.DisableMDKWorker)
        {
            return;
        }

        // Same delayed reload as on creation; errors are caught and logged inside the loader.
        Task.Delay(2000).ContinueWith((_) => LoadDynamicBackgroundProcessors());
    }

    private void ConfigurationMonitorOnConfigurationReloaded(object configuration)
    {
        // Any object that is not a WorkerConfiguration throws InvalidOperationException; otherwise
        // all static and dynamic jobs are rebuilt with the new settings.
        Configuration = configuration as WorkerConfiguration ?? throw new InvalidOperationException();
        LoadBackgroundProcessors();
    }

    /// <summary>
    /// Called under the semaphore from the loader, and directly from the delete handler.
    /// </summary>
    private void UnloadDynamicBackgroundProcessors()
    {
        foreach (var job in DynamicBackgroundProcessors)
        {
            RecurringJob.RemoveIfExists(job);
        }

        DynamicBackgroundProcessors.Clear();
    }

    /// <summary>
    /// Reads the XML file and registers one LePortal job for each active group with requests, each
    /// connection with tenant configuration, and each tenant that has a client id and secret. Any
    /// exception is logged, and the semaphore is always released in finally.
    /// </summary>
    private async Task LoadDynamicBackgroundProcessors()
    {
        await _dynamicBackgroundProcessorsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock, because Configuration may have been replaced
            // during the 2000 ms delay.
            if (Configuration.DisableMDKWorker)
            {
                return;
            }

            // Existing dynamic jobs are removed before the file is read, so a missing, unreadable
            // or empty file leaves no dynamic jobs registered.
            UnloadDynamicBackgroundProcessors();

            var serializer = new XmlSerializer(typeof(LePortalSearchRequests));
            var connections = ConfigManager.GetConnectionsLst().Where(connection => connection != null).ToList();

            // FileMode.Open throws if the file is missing; the catch below logs that.
            await using var fileStream = new FileStream(LePortalSearchRequestsXmlFilePath, FileMode.Open, FileAccess.Read)
                .AsAsyncDisposable(out var fileStreamAsync).ConfigureAwait(false);
            var lePortalSearchRequests = (LePortalSearchRequests?)serializer.Deserialize(fileStreamAsync);
            // A null document or a null group list ends the load with no dynamic jobs.
            if (lePortalSearchRequests?.LePortalSearchRequestGroups == null)
            {
                return;
            }

            foreach (var lePortalSearchRequestGroup in lePortalSearchRequests.LePortalSearchRequestGroups.Where(
                         lePortalSearchRequestGroup => lePortalSearchRequestGroup.IsActive))
            {
                // Groups whose request list is null or empty are skipped for every connection.
                if (lePortalSearchRequestGroup.LePortalSearchRequest == null ||
                    !lePortalSearchRequestGroup.LePortalSearchRequest.Any())
                {
                    continue;
                }

                foreach (var connection in connections)
                {
                    Debug.Assert(connection != null);

                    // get tenant configuration for connection and check if it is valid
                    var globalTenantConfig =
                        Configuration.GetGlobalTenantConfig(connection.Name, Logger);

                    // A connection without global tenant configuration, or with no tenants, is
                    // skipped with a warning.
                    if (globalTenantConfig == null)
                    {
                        Logger.LogWarning("No global tenant configuration found for connection {ConnectionName}",
                            connection.Name);
                        continue;
                    }

                    if (!globalTenantConfig.Tenants.Any())
                    {
                        Logger.LogWarning("No tenant configuration found for connection {ConnectionName}",
                            connection.Name);
                        continue;
                    }

                    foreach (var tenantConfig in globalTenantConfig.Tenants)
                    {
                        // Tenants missing HelicClientId or HelicClientSecret get no job; the
                        // warning logs their Ik.
                        if (string.IsNullOrEmpty(tenantConfig.HelicClientId))
                        {
                            Logger.LogWarning("No HelicClientId found for tenant {TenantName}", tenantConfig.Ik);
                            continue;
                        }

                        if (string.IsNullOrEmpty(tenantConfig.HelicClientSecret))
                        {
                            Logger.LogWarning("No HelicClientSecret found for tenant {TenantName}", tenantConfig.Ik);
                            continue;
                        }

                        // For a one-time group with a ProgramStateKey, an existing
                        // tMdkProgramState row whose PropertieName equals that key prevents
                        // registration. An unreachable database skips the tenant. One-time groups
                        // without a key are always registered.
                        if (lePortalSearchRequestGroup.IsOneTimeExecution &&
                            !string.IsNullOrEmpty(lePortalSearchRequestGroup.ProgramStateKey))
                        {
                            // The context is disposed when the if block is left, including through
                            // continue.
                            await using var context = new MDKMAppDbContext()
                                .AsAsyncDisposable(out var db).ConfigureAwait(false);
                            db.InstanceConnectionString =
                                DatabaseConnectionHelper.BuildConnectionString(connection);

                            if (!await db.Database.CanConnectAsync().ConfigureAwait(false))
                            {
                                Logger.LogError("Database connection for tenant {TenantName} is not valid", connection.Name);
                                continue;
                            }

                            ArgumentNullException.ThrowIfNull(db.tMdkProgramState);

                            var programState = await db.tMdkProgramState.FirstOrDefaultAsync(p =>
                                p.PropertieName == lePortalSearchRequestGroup.ProgramStateKey).ConfigureAwait(false);

                            if (programState != null)
                            {
                                continue;
                            }
                        }

                        // The job id is connection, Ik and group name joined by underscores; for
                        // example, connection "A", Ik "1" and group "G" give "A_1_G".
                        DynamicBackgroundProcessors.Add(LePortalProcessor.Register(
                            lePortalSearchRequestGroup.ExecutionInterval,
                            connection.Name,
                            tenantConfig.Ik,
                            lePortalSearchRequestGroup.Name,
                            lePortalSearchRequestGroup.ProgramStateKey,
                            connection.Name + "_" + tenantConfig.Ik + "_" + lePortalSearchRequestGroup.Name,
                            lePortalSearchRequestGroup.LePortalSearchRequest,
                            MdPortalQueue,
                            lePortalSearchRequestGroup.IsOneTimeExecution));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, @"Error loading the LE portal background processors of {FilePath}", LePortalSearchRequestsXmlFilePath);
        }
        finally
        {
            _dynamicBackgroundProcessorsLock.Release();
        }
    }

    /// <summary>
    /// Validates the configuration, removes all recurring jobs, reloads the dynamic jobs and then
    /// registers the static processors for each connection. The campus services are registered
    /// last.
    /// </summary>
    private async Task LoadBackgroundProcessors()
    {
        try
        {
            // When validation fails, this returns before unloading, so the jobs already registered
            // stay in place.
            if (!LoadConfiguration())
            {
                return;
            }

            // This also removes every recurring job in storage, including dynamic ones, which is
            // why the dynamic load follows.
            UnloadBackgroundProcessors();

            if (!Configuration.DisableMDKWorker)
            {
                await LoadDynamicBackgroundProcessors().ConfigureAwait(false);
            }

            var connections = ConfigManager.GetConnectionsLst().Where(connection => connection != null).ToList();

            foreach (var connection in connections)
            {
                Debug.Assert(connection != null);

                // GetGlobalConfiguration fills in missing ImportService301 and ImportService21
                // sections, so these patterns depend only on Activated.
                var globalTenantConfig = GetGlobalConfiguration(connection.Name);

                if (globalTenantConfig is { ImportService301.Activated: true })
                {
                    // An active 301 import registers both the 301 polling job and the archive job
                    // on the import queue.
                    BackgroundProcessors.Add(Import301Processor.Register(globalTenantConfig.ImportService301.PollingInterval, ImportQueue, connection.Name));
                    BackgroundProcessors.Add(ImportArchivProcessor.Register(connection.Name, ImportQueue));
                }

                if (globalTenantConfig is { ImportService21.Activated: true })
                {
                    BackgroundProcessors.Add(Import21Processor.Register(globalTenantConfig.ImportService21.PollingInterval, ImportQueue, connection.Name));
                }

                // Amondis needs the FIBU license, UseAmondisForFibu set to true and a non-null
                // Amondis section.
                if (LicenseManager.Instance.FIBULicensed && globalTenantConfig is { UseAmondisForFibu: true })
                {
                    if (globalTenantConfig.Amondis != null)
                    {
                        BackgroundProcessors.Add(AmondisProcessor.Register(globalTenantConfig.Amondis.Interval, DefaultQueue, connection.Name));
                    }
                }

                // An unreachable database here triggers continue, which also skips the LePortal
                // upload and cleanup registration for this connection.
                if (globalTenantConfig is { ImportService301.Activated: true })
                {
                    BackgroundProcessors.Add(InkaQueueProcessor.Register(TimeSpan.FromMinutes(10), DefaultQueue,
                        connection.Name));
                    BackgroundProcessors.Add(MbegQueueProcessor.Register(TimeSpan.FromMinutes(10), DefaultQueue,
                        connection.Name));
                    await using var dbContext = new MDKMAppDbContext()
                        .AsAsyncDisposable(out var db).ConfigureAwait(false);
                    db.InstanceConnectionString =
                        DatabaseConnectionHelper.BuildConnectionString(connection);

                    if (!await db.Database.CanConnectAsync()
                            .ConfigureAwait(false))
                    {
                        Logger.LogError("Database connection for tenant {TenantName} is not valid", connection.Name);
                        continue;
                    }

                    ArgumentNullException.ThrowIfNull(db.tMdkProgramState);

                    // The requeuer runs at minute 10 of every hour, and it is registered only
                    // while no InkaRequeuerLastRun row exists.
                    var lastRun = await db.tMdkProgramState.FirstOrDefaultAsync(p => p.PropertieName == "InkaRequeuerLastRun").ConfigureAwait(false);
                    if (lastRun == null)
                    {
                        BackgroundProcessors.Add(
                            InkaRequeuerProcessor.Register("10 * * * *", connection.Name));
                    }
                }

                if (!Configuration.DisableMDKWorker)
                {
                    // The upload job uses the global PollingInterval, not a per-tenant value.
                    BackgroundProcessors.Add(LePortalUploadProcessor.Register(Configuration.PollingInterval, MdPortalQueue,
                        connection.Name));
                }

                // Registered for each connection that reaches this point, with the cron "0 2 * *
                // *", meaning once a day at 2:00.
                BackgroundProcessors.Add(CleanUpProcessor.Register("0 2 * * *", connection.Name));
            }

            // Registered once after the loop, without a connection name.
            LoadMdmCampusServices();
        }
        catch (Exception ex)
        {
            // An exception stops all later registrations, and jobs already added stay registered.
            Logger.LogError(ex, @"Error loading background processors");
        }
    }

    private void LoadMdmCampusServices()
    {
        // Statistics update every 8 hours and the license check every 4 hours.
        BackgroundProcessors.Add(MdmStatisticsUpdaterProcessor.Register(TimeSpan.FromHours(8)));
        BackgroundProcessors.Add(MdmCampusLicenseProcessor.Register(TimeSpan.FromHours(4)));
    }

    /// <summary>
    /// Removes the tracked ids, then every recurring job in storage, so jobs whose ids are not in
    /// either list are removed too. Errors are logged and not rethrown.
    /// </summary>
    private void UnloadBackgroundProcessors()
    {
        try
        {
            foreach (var backgroundProcessor in BackgroundProcessors)
            {
                RecurringJob.RemoveIfExists(backgroundProcessor);
            }

            BackgroundProcessors.Clear();

            using var connection = JobStorage.Current.GetConnection();
            foreach (var recurringJob in connection.GetRecurringJobs().Select(job => job.Id).ToArray())
            {
                RecurringJob.RemoveIfExists(recurringJob);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, @"Error unloading background processors");
        }
    }

    /// <summary>
    /// Detaches the reload handler, stops the watcher and disposes the scope; registered Hangfire
    /// jobs are left in storage.
    /// </summary>
    public void Dispose()
    {
        ConfigurationMonitor.ConfigurationReloaded -= ConfigurationMonitorOnConfigurationReloaded;
        FileSystemWatcher.Dispose();
        _serviceScope.Dispose();
        GC.SuppressFinalize(this);
    }

    private GlobalTenantConfig? GetGlobalConfiguration(string tenantName)
    {
        // An empty name falls back to ActualConnectionName, then to DefaultConnection's name, and
        // finally to the empty string.
        tenantName = string.IsNullOrEmpty(tenantName) ? ConfigManager.ActualConnectionName : tenantName;
        tenantName = string.IsNullOrEmpty(tenantName) ? ConfigManager.DefaultConnection?.Name : tenantName;

        var globalTenantConfig = Configuration.GetGlobalTenantConfig(tenantName ?? string.Empty, Logger);
        if (globalTenantConfig == null)
        {
            return null;
        }

        // This changes the returned configuration object itself, filling in default import
        // sections that later calls will then see.
        globalTenantConfig.ImportService301 ??=
            ImportServiceExtension.CreateImport301ConfigForTenant(tenantName ?? string.Empty);
        globalTenantConfig.ImportService21 ??=
            ImportServiceExtension.CreateImport21ConfigForTenant(tenantName ?? string.Empty);

        return globalTenantConfig;
    }

    private bool LoadConfiguration()
    {
        Logger.LogDebug("Start loading configuration..");

        // When validation fails, proxy settings are not applied and the caller keeps the existing
        // jobs.
        if (!Configuration.IsValid(Logger))
        {
            return false;
        }

        // global proxy setup
        if (!string.IsNullOrWhiteSpace(Configuration.ProxyUrl))
        {
            Logger.LogInformation(@"Proxy is specified: {ProxyUrl}", Configuration.ProxyUrl);
            // HttpClient.DefaultProxy is process-wide, so this affects every HttpClient that does
            // not set its own proxy. An explicit ProxyUrl takes precedence over UseSystemProxy.
            HttpClient.DefaultProxy = new WebProxy(Configuration.ProxyUrl);
            Logger.LogInformation(@"Proxy is applied");
        }
        else if (Configuration.UseSystemProxy)
        {
            // The system proxy uses the process's default credentials; if neither option is set,
            // DefaultProxy is left unchanged.
            var proxy = WebRequest.GetSystemWebProxy();
            Logger.LogInformation(@"UseSystemProxy is specified");
            proxy.Credentials = CredentialCache.DefaultCredentials;
            HttpClient.DefaultProxy = proxy;
            Logger.LogInformation(@"System proxy is applied");
        }

        Logger.LogDebug(@"Polling interval: {PollingInterval}", Configuration.PollingInterval);

        Logger.LogInformation(@"Finished loading configuration...");
        return true;
    }

    #endregion
}
