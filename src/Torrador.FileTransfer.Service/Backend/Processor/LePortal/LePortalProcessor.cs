/*
 * Runs a scheduled import that searches the Helic portal for processes, stores their metadata per
 * process type, and downloads their documents. Register stores a Hangfire recurring job whose
 * Execute call carries the tenant, the hospital IK and the search requests. Each run checks the
 * portal, the tenant database and the configuration first, then wires the managers into a chain of
 * dataflow stages: request, process, eight typed metadata stages, then download.
 * CompletionPipelines feeds the mapped queries into that chain and drains it stage by stage. It
 * also writes one update-state row per metadata type, and MapQuery reads those rows on the next
 * run to resolve "since last run" date filters. In one-time mode a program-state row keyed by
 * programStateKey marks the job as done, and later runs stop at it.
 */
using System.Linq.Expressions;
using System.Reflection;
using Hangfire;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Common;
using Torrador.FileTransfer.Service.Common.Dataflow;
using Torrador.FileTransfer.Service.Common.Dataflow.Utils;
using Torrador.FileTransfer.Service.Common.Extensions;
using Torrador.FileTransfer.Service.Common.FileModels;
using Torrador.FileTransfer.Service.Common.Utils;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Extensions;
using Torrador.MDKM.Common.Extensions.Pollyfills;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;
using Torrador.MDKPortal.Helic;
using Torrador.MDKPortal.Helic.Classes.Search;
using Torrador.MDKPortal.Helic.Lib;
using Torrador.MDKPortal.Helic.Models;
using Torrador.MDKPortal.Helic.Models.Enums;
using Serilog.Context;

namespace Torrador.FileTransfer.Service.Backend.Processor.LePortal;

/// <summary>
/// Each run creates the managers and stages it uses, and only the HandledProcess counter and the
/// tenant factory stay on the instance.
/// </summary>
public class LePortalProcessor : BaseBackgroundProcessor<LePortalProcessor>
{
    /// <summary>
    /// Set to the job's tenant at the start of Execute, before ValidateConfiguration hands it to
    /// the database manager.
    /// </summary>
    private readonly MdmScopedDatabaseFactory _mdmScopedDatabaseFactory;
    /// <summary>
    /// Fallback for the "since last run" date in MapQuery when no update-state row with data exists
    /// yet for the process type.
    /// </summary>
    private readonly DateTime _minDate = new DateTime(2018, 01, 01);

    public LePortalProcessor(
        IServiceProvider serviceProvider,
        WorkerConfiguration workerConfiguration,
        ConfigManager configManager,
        MdmScopedDatabaseFactory mdmScopedDatabaseFactory,
        ILogger<LePortalProcessor> logger
    )
        : base(serviceProvider, workerConfiguration, configManager, logger)
    {
        _mdmScopedDatabaseFactory = mdmScopedDatabaseFactory;
    }

    // Parameterless constructor for Hangfire
    public LePortalProcessor() { }

    /// <summary>
    /// Number of process responses the process stage reported once it completed, set in
    /// CompletionPipelines.
    /// </summary>
    public int HandledProcess { get; private set; }

    /// <summary>
    /// Public entry point that forwards to RegisterJob; the two signatures order isOneTimeExecution
    /// and queueName differently, so the arguments are passed by position in the callee's order.
    /// </summary>
    public static string Register(
        string cronExpression,
        string tenantName,
        string ikHospital,
        string groupName,
        string programStateKey,
        string hangfireName,
        IList<LePortalSearchRequest> searchRequests,
        string queueName,
        bool isOneTimeExecution = false
    )
    {
        // Returns the Hangfire job id that BuildProcessJobId derives from hangfireName, so callers
        // can later find or remove the job.
        return RegisterJob(
            cronExpression,
            tenantName,
            ikHospital,
            groupName,
            programStateKey,
            hangfireName,
            searchRequests,
            isOneTimeExecution,
            queueName
        );
    }

    /// <summary>
    /// Creates or replaces the recurring job under an id derived from hangfireName, so registering
    /// the same name again updates the existing job instead of adding a second one.
    /// </summary>
    private static string RegisterJob(
        string cronExpression,
        string tenantName,
        string ikHospital,
        string groupName,
        string programStateKey,
        string hangfireName,
        IList<LePortalSearchRequest> searchRequests,
        bool isOneTimeExecution,
        string queueName
    )
    {
        // The same hangfireName always gives the same id here, which is what lets AddOrUpdate
        // overwrite an earlier registration.
        var jobId = BuildProcessJobId(hangfireName);

        // The lambda's arguments, including the search request list, are captured into the job
        // definition. The null context and CancellationToken.None are placeholders for the values
        // Hangfire supplies when the job runs. The cron string is converted once at registration
        // and runs in the server's local time zone.
        RecurringJob.AddOrUpdate(
            jobId,
            queueName,
            () =>
                new LePortalProcessor().Execute(
                    null,
                    nameof(LePortalProcessor),
                    hangfireName,
                    ikHospital,
                    groupName,
                    programStateKey,
                    tenantName,
                    searchRequests,
                    isOneTimeExecution,
                    CancellationToken.None
                ),
            () => CronInfo.ConvertFromCronExpression(cronExpression).CronExpression,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local }
        );
        // Also the id that a one-time run later passes to UnregisterJob through the perform
        // context.
        return jobId;
    }

    /// <summary>
    /// This method is called by Hangfire to execute the job.
    /// </summary>
    [SkipWhenPreviousJobIsRunning]
    public async Task Execute(
        PerformContext? context,
        string processorName,
        string hangfireName,
        string ikHospital,
        string groupName,
        string programStateKey,
        string tenantName,
        IEnumerable<LePortalSearchRequest> searchRequests,
        bool isOneTimeExecution,
        CancellationToken cancellationToken
    )
    {
        // Must come first, because the database manager built later resolves its data through this
        // factory and would otherwise use whatever tenant it held before.
        _mdmScopedDatabaseFactory.SetCurrentTenant(tenantName);

        // The thread name is also pushed as the "Instance" log property, so every log entry
        // written inside the scope below can be traced to processor and job name.
        Thread.CurrentThread.Name = processorName + "_" + hangfireName;
        using (LogContext.PushProperty("Instance", Thread.CurrentThread.Name))
        {
            try
            {
                // Check if MDK-PORTAL is running
                var isPortalRunning = await LePortalHelper
                    .IsMdkPortalServiceAvailable(
                        tenantName,
                        WorkerConfiguration,
                        Logger,
                        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(),
                        nameof(LePortalProcessor),
                        context
                    )
                    .ConfigureAwait(false);

                // An unreachable portal ends the run quietly with a log entry and no exception, so
                // nothing below runs and no pipeline is built.
                if (!isPortalRunning)
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id,
                        $"{nameof(LePortalProcessor)}::Execute exit because of helic-portal is not reachable."
                    );
                    return;
                }

                // Item1 says whether the tenant database is usable, and Item2 is the connection
                // string that every later database context in this run uses.
                var connection = await ValidateDatabaseConnection(ConfigManager, tenantName, context).ConfigureAwait(false);

                if (!connection.Item1)
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id,
                        $"{nameof(LePortalProcessor)}::Execute exit because of no valid Database connection"
                    );

                    return;
                }

                // Check for OneTimeExecution and already existing process
                if (isOneTimeExecution)
                {
                    // In one-time mode a program-state row with programStateKey marks an earlier
                    // completed run. Finding it stops this run before any portal search or
                    // download, which covers the case where removing the Hangfire job failed last
                    // time.
                    Logger.LogInformation(
                        context?.BackgroundJob.Id,
                        "LePortalProcessor is running in OneTimeExecution mode. JobId: {JobId}",
                        context?.BackgroundJob.Id
                    );

                    // A short-lived context just for the lookup, pointed at the tenant connection
                    // string and disposed when the if-block ends.
                    await using var db = new MDKMAppDbContext();
                    db.InstanceConnectionString = connection.Item2;

                    ArgumentNullException.ThrowIfNull(
                        db.tMdkProgramState,
                        nameof(db.tMdkProgramState)
                    );

                    // Only whether a row with this key exists matters; its StateDate is used only
                    // in the log message.
                    var programState = await db
                        .tMdkProgramState.FirstOrDefaultAsync(p => p.PropertieName == programStateKey, cancellationToken)
                        .ConfigureAwait(false);

                    if (programState != null)
                    {
                        Logger.LogInformation(
                            context?.BackgroundJob.Id,
                            $"{nameof(LePortalProcessor)} found with Key '{{Key}}'. Last run: {{LastRun}} - Stopping now!",
                            programStateKey,
                            programState.StateDate
                        );
                        return;
                    }
                }

                // The managers come back as nullable tuple members; isConfigValid is false, and
                // all managers null, for every failure path in ValidateConfiguration.
                var (isConfigValid, fileManager, helicManager, dbManager) =
                    await ValidateConfiguration(
                        _mdmScopedDatabaseFactory,
                        context,
                        tenantName,
                        WorkerConfiguration,
                        connection.Item2,
                        ikHospital,
                        Logger,
                        cancellationToken
                    ).ConfigureAwait(false);

                if (!isConfigValid)
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id,
                        $"{nameof(LePortalProcessor)}::Execute exit because of no valid Configuration."
                    );
                    return;
                }

                // Only the file manager is checked again; BuildTaskPipeline rejects a null Helic
                // or database manager by throwing, which the generic catch below logs and
                // rethrows.
                if (fileManager == null)
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id,
                        $"{nameof(LePortalProcessor)}::Execute exit because of no valid FileManager."
                    );
                    return;
                }

                // Building the chain also initializes the file manager, so it has to finish before
                // any query is posted in CompletionPipelines.
                var (requestPipeline, processPipeline, metadataPipeLines, downloadPipeline) =
                    await BuildTaskPipeline(
                        context,
                        tenantName,
                        fileManager,
                        helicManager,
                        dbManager,
                        cancellationToken
                    ).ConfigureAwait(false);

                // Returns only after every stage has drained and cleanup has run; an exception
                // from it reaches the generic catch of Execute and is rethrown.
                await CompletionPipelines(
                        context,
                        ikHospital,
                        searchRequests,
                        connection.Item2,
                        requestPipeline,
                        processPipeline,
                        metadataPipeLines,
                        downloadPipeline,
                        fileManager,
                        cancellationToken
                    )
                    .ConfigureAwait(false);

                Logger.LogInformation(
                    context?.BackgroundJob.Id,
                    "Finished execution of [{Connection}]",
                    hangfireName
                );

                // Self-removal happens only for one-time runs that have a real Hangfire context,
                // and only after the pipelines completed without throwing.
                if (context?.BackgroundJob.Id != null && isOneTimeExecution)
                {
                    try
                    {
                        Logger.LogInformation(
                            context.BackgroundJob.Id,
                            "Removing job from Hangfire. JobId: {JobId}",
                            context.BackgroundJob.Id
                        );
                        // Removal and the program-state write are in separate try blocks, so a
                        // failed removal still records the state row and the next run stops at the
                        // one-time check.
                        UnregisterJob(context.BackgroundJob.Id);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            context?.BackgroundJob.Id,
                            ex,
                            "Error removing job from Hangfire. Please remove manually!"
                        );
                    }

                    // Save the program state to the database
                    try
                    {
                        // Separate context from the one used in the one-time check, because that
                        // one was disposed when its block ended.
                        await using var db = new MDKMAppDbContext();
                        db.InstanceConnectionString = connection.Item2;

                        ArgumentNullException.ThrowIfNull(
                            db.tMdkProgramState,
                            nameof(db.tMdkProgramState)
                        );

                        // The key is what the one-time check at the start of Execute looks up;
                        // StateDate is written in local time.
                        var programState = new tMdkProgramState
                        {
                            PropertieName = programStateKey,
                            StateDate = DateTime.Now
                        };

                        await db.tMdkProgramState.AddAsync(programState, cancellationToken).ConfigureAwait(false);
                        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            context?.BackgroundJob.Id,
                            ex,
                            "Error saving program state to database"
                        );
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged as a warning and not rethrown, so a cancelled run ends
                // without an exception.
                Logger.LogWarning(
                    context?.BackgroundJob.Id,
                    ex,
                    $"{nameof(LePortalProcessor)}::Execute() aborted with OperationCanceledException."
                );
            }
            catch (Exception ex)
            {
                // Every other exception is logged with the job id and rethrown, so Hangfire
                // records the run as failed.
                Logger.LogError(
                    context?.BackgroundJob.Id,
                    ex,
                    $"{nameof(LePortalProcessor)}::Execute() aborted with exception."
                );
                throw;
            }
        }
    }

    /// <summary>
    /// Builds the Helic, database and file managers for one tenant and hospital IK, returning false
    /// and three nulls on any failure. The empty-folder exception is thrown inside the try, so it
    /// is also turned into a false result after being logged.
    /// </summary>
    public static async Task<(
        bool,
        LePortalDataflowFileManager?,
        LePortalDataflowHelicManager?,
        LePortalDataflowDbManager?
    )> ValidateConfiguration(
        MdmScopedDatabaseFactory mdmScopedDatabaseFactory,
        PerformContext? context,
        string tenantName,
        WorkerConfiguration workerConfiguration,
        string connectionString,
        string ikHospital,
        ILogger logger,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // The global config holds the per-IK tenant entries searched below.
            var globalTenantConfig = workerConfiguration.GetGlobalTenantConfig(
                tenantName,
                logger,
                context
            );

            if (globalTenantConfig == null)
            {
                logger.LogError(
                    context?.BackgroundJob.Id,
                    "No GlobalTenantConfig found for Tenant {TenantName}!",
                    tenantName
                );

                return (false, null, null, null);
            }

            // The match is on the IK only; the first entry with an equal Ik wins if several share
            // it.
            var tenantConfig = globalTenantConfig.Tenants.FirstOrDefault(t => t.Ik == ikHospital);

            if (tenantConfig == null)
            {
                logger.LogError(
                    context?.BackgroundJob.Id,
                    "No TenantConfig found for Tenant {TenantName} and IK {IkHospital}!",
                    tenantName,
                    ikHospital
                );

                return (false, null, null, null);
            }

            // The client name passed here is built from the process manager type name plus the
            // tenant.
            var helicClient = HelicUtils.CreateHelicClient(
                workerConfiguration,
                tenantConfig,
                logger,
                Assembly.GetEntryAssembly()?.GetName().Version,
                $"{nameof(LePortalProcessManager)}_{tenantName}",
                context
            );

            if (helicClient == null)
            {
                logger.LogError(
                    context?.BackgroundJob.Id,
                    "No HelicClient found for Tenant {TenantName} and IK {IkHospital}!",
                    tenantName,
                    ikHospital
                );
                return (false, null, null, null);
            }

            // The configured version string must parse into the middleware's version enum;
            // otherwise the run stops before any manager is created.
            if (!workerConfiguration.HelicVersion.TryParseOwnValue(true, out HelicClientMiddleware.HelicVersion helicVersion))
            {
                logger.LogError(context?.BackgroundJob.Id,
                    "No valid HelicVersion found for Tenant {TenantName} and IK {IkHospital}!",
                    tenantName,
                    ikHospital);
                return (false, null, null, null);
            }

            // The version is set through a static call on HelicClient, and it happens before
            // helicManager asks the portal for its system version.
            HelicClient.SetHelicVersion(helicVersion, logger, context);

            var helicVersionStr = HelicClient.GetHelicVersion();

            logger.LogDebug(
                context?.BackgroundJob.Id,
                "Helic Version: {Version}",
                helicVersionStr
            );

            var helicManager = new LePortalDataflowHelicManager(helicClient, logger, context);
            // The system version is fetched with CancellationToken.None, so the job's token does
            // not interrupt this call, and the result is passed to the database manager.
            var systemVersion = await helicManager
                .SystemVersion(CancellationToken.None)
                .ConfigureAwait(false);
            var dbManager = new LePortalDataflowDbManager(
                mdmScopedDatabaseFactory,
                systemVersion,
                logger,
                context
            );

            // For example, a temp directory "tmp" and tenant "t1" give "tmp/Responses/t1"; the
            // folder is created if missing and handed to the file manager.
            var responsesPath = Path.Combine(
                workerConfiguration.TempDirectory,
                "Responses",
                tenantName
            );
            if (!Directory.Exists(responsesPath))
            {
                logger.LogDebug(
                    context?.BackgroundJob.Id,
                    "Creating directory {ResponsesPath}",
                    responsesPath
                );


                Directory.CreateDirectory(responsesPath);
            }


            // A linked source, so cancelling the job also cancels the folder lookup; the using
            // disposes it when the method ends.
            using var documentFolderTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var leFolder = await dbManager
                .GetDocumentFolder(documentFolderTokenSource)
                .ConfigureAwait(false);
            // Null or empty folder setting is treated as fatal for the run: logged as critical,
            // then thrown into the catch below.
            if (string.IsNullOrEmpty(leFolder))
            {
                logger.LogCritical(
                    context?.BackgroundJob.Id,
                    "The folder to save LE-Document is not set for Tenant {TenantName}!",
                    tenantName
                );

                // Caught by this method's own catch, which logs it again and returns false, so
                // Execute stops with "no valid Configuration".
                throw new Exception(
                    $"The folder to save LE-Document is not set for Tenant {tenantName}."
                );
            }

            if (!Directory.Exists(leFolder))
            {
                logger.LogInformation(
                    context?.BackgroundJob.Id,
                    "Creating directory {LeFolder}",
                    leFolder
                );

                // The document folder is created on demand, just like the responses folder above.
                Directory.CreateDirectory(leFolder);
            }

            // The file manager gets both folders and the database manager; BuildTaskPipeline
            // initializes it later.
            var fileManager = new LePortalDataflowFileManager(
                leFolder,
                responsesPath,
                dbManager,
                context,
                logger
            );

            // Success is the only path that returns non-null managers.
            return (true, fileManager, helicManager, dbManager);
        }
        catch (Exception ex)
        {
            // The message template carries only the method name; the exception itself holds the
            // detail.
            logger.LogError(
                context?.BackgroundJob.Id,
                ex,
                "{ValidateConfigurationName}",
                nameof(ValidateConfiguration)
            );
            return (false, null, null, null);
        }
    }

    /// <summary>
    /// Wires the stages in this order: request stage → process stage → eight typed metadata stages
    /// → download stage. Items posted to the request stage flow through these links, and the tuple
    /// hands back each stage so CompletionPipelines can drain them in the same order.
    /// </summary>
    private async Task<(
        LePortalRequestManager,
        IDataflowManager,
        IList<IDataflowManager>,
        IDataflowManager
    )> BuildTaskPipeline(
        PerformContext? context,
        string tenantName,
        LePortalDataflowFileManager fileManager,
        LePortalDataflowHelicManager helicManager,
        LePortalDataflowDbManager dbManager,
        CancellationToken cancellationToken
    )
    {
        // Null managers throw here instead of failing later inside a stage.
        ArgumentNullException.ThrowIfNull(tenantName, nameof(tenantName));
        ArgumentNullException.ThrowIfNull(fileManager, nameof(fileManager));
        ArgumentNullException.ThrowIfNull(helicManager, nameof(helicManager));
        ArgumentNullException.ThrowIfNull(dbManager, nameof(dbManager));

        // One set shared by every search request of this run, so a process id returned by several
        // searches enters the process stage only once.
        var alreadyRetrievedProcessIds = new HashSet<string>();


        // The search delegate calls the Helic manager's process search; the filter delegate
        // decides per response whether it is forwarded, using the shared id set.
        var requestPipeline = new LePortalRequestManager(
            WorkerConfiguration,
            tenantName,
            helicManager.DoProcessSearch,
            async (ProcessResponse processResponse, CancellationToken cToken) =>
                await IsValidProcessResponse(dbManager, alreadyRetrievedProcessIds, processResponse, cToken),
            cancellationToken,
            Logger,
            context
        );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that these pipelines are filled by content from the JSON-response.
        var processPipeline = new LePortalProcessManager(
            WorkerConfiguration,
            tenantName,
            fileManager,
            helicManager.AggregateGet,
            cancellationToken,
            Logger,
            context
        );
        // The process and download stages are initialized explicitly here; CompletionPipelines
        // checks the Initialized flag of every stage and stops the run if any is false.
        processPipeline.Initialize();
        // Responses accepted by the request stage's filter become input of the process stage.
        requestPipeline.LinkTo(processPipeline);

        // Each metadata stage is linked to the process stage inside AddMetaDataPipeLine, so the
        // process stage already has all eight targets when this returns.
        var metadataPipelines = AddMetaDataPipeLine(
            context,
            tenantName,
            processPipeline,
            dbManager,
            cancellationToken
        );

        //The Pipelines for Processes

        var downloadPipeline = new LePortalDownloadManager(
            WorkerConfiguration,
            tenantName,
            dbManager,
            helicManager,
            fileManager,
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken),
            Logger,
            context
        );
        // The download stage receives a linked token source of its own, created inline with the
        // job's token as parent.
        downloadPipeline.Initialize();

        // All eight metadata stages feed the same download stage.
        foreach (var metaDataPipeline in metadataPipelines)
        {
            metaDataPipeline.LinkTo(downloadPipeline);
        }


        // Awaited only after all links exist and before the tuple is returned, so the file manager
        // is ready before the first query is posted.
        await fileManager.Initialize(context).ConfigureAwait(false);

        return (requestPipeline, processPipeline, metadataPipelines, downloadPipeline);
    }

    /// <summary>
    /// Filter for the request stage: a null response is dropped, and otherwise the response passes
    /// only the first time its VorgangsId is seen in this run.
    /// </summary>
    private static async Task<bool> IsValidProcessResponse(
        LePortalDataflowDbManager dbManager,
        HashSet<string> alreadyRetrievedProcessIds,
        ProcessResponse processResponse,
        CancellationToken cancellationToken
    )
    {
        if (processResponse == null)
        {
            return false;
        }

        // HashSet.Add returns false for a duplicate: ids "A", "B", "A" give true, true, false, so
        // the second "A" is not forwarded.
        return alreadyRetrievedProcessIds.Add(processResponse.VorgangsId);
    }

    /// <summary>
    /// Creates one metadata stage per process response type, links each to the process stage and
    /// returns them in creation order. There are eight: Anforderung, Emit, Epg, Information, Ubl,
    /// Vbt, Vdp and Strpruefung.
    /// </summary>
    private List<IDataflowManager> AddMetaDataPipeLine(
        PerformContext? context,
        string tenantName,
        IDataflowManager leProcess,
        LePortalDataflowDbManager dbManager,
        CancellationToken cancellationToken
    )
    {
        var metadataPipelines = new List<IDataflowManager>();
        // All eight stages receive this same linked token source, so one cancellation of it
        // reaches every metadata stage.
        var sourceTokenMetadata =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Every metadata stage uses dbManager.HandleProcessResponse as its handler; only the
        // response type argument differs between them.
        var anforderungPipeLine =
            new LePortalMetadataManager<AnforderungProcessGetResponse>(
                dbManager,
                WorkerConfiguration,
                tenantName,
                dbManager.HandleProcessResponse,
                sourceTokenMetadata,
                Logger,
                context
            );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipeline is filled by content from the JSON-response.
        leProcess.LinkTo(anforderungPipeLine);
        // The list order decides the order in which CompletionPipelines writes the update-state
        // rows.
        metadataPipelines.Add(anforderungPipeLine);

        var emitPipeLine = new LePortalMetadataManager<EmitProcessGetResponse>(
            dbManager,
            WorkerConfiguration,
            tenantName,
            dbManager.HandleProcessResponse,
            sourceTokenMetadata,
            Logger,
            context
        );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipeline is filled by content from the JSON-response.
        leProcess.LinkTo(emitPipeLine);

        metadataPipelines.Add(emitPipeLine);

        var epgPipeLine = new LePortalMetadataManager<EpgProcessGetResponse>(
            dbManager,
            WorkerConfiguration,
            tenantName,
            dbManager.HandleProcessResponse,
            sourceTokenMetadata,
            Logger,
            context
        );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipeline is filled by content from the JSON-response.
        leProcess.LinkTo(epgPipeLine);

        metadataPipelines.Add(epgPipeLine);

        var informationPipeLine =
            new LePortalMetadataManager<InformationProcessGetResponse>(
                dbManager,
                WorkerConfiguration,
                tenantName,
                dbManager.HandleProcessResponse,
                sourceTokenMetadata,
                Logger,
                context
            );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipeline is filled by content from the JSON-response.
        leProcess.LinkTo(informationPipeLine);

        metadataPipelines.Add(informationPipeLine);

        var ublPipeLine = new LePortalMetadataManager<UblProcessGetResponse>(
            dbManager,
            WorkerConfiguration,
            tenantName,
            dbManager.HandleProcessResponse,
            sourceTokenMetadata,
            Logger,
            context
        );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipelines is filled by content from the JSON-response.
        leProcess.LinkTo(ublPipeLine);

        metadataPipelines.Add(ublPipeLine);

        var vbtPipeLine = new LePortalMetadataManager<VbtProcessGetResponse>(
            dbManager,
            WorkerConfiguration,
            tenantName,
            dbManager.HandleProcessResponse,
            sourceTokenMetadata,
            Logger,
            context
        );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipelines is filled by content from the JSON-response.
        leProcess.LinkTo(vbtPipeLine);

        metadataPipelines.Add(vbtPipeLine);

        var vdpPipeLine = new LePortalMetadataManager<VdpProcessGetResponse>(
            dbManager,
            WorkerConfiguration,
            tenantName,
            dbManager.HandleProcessResponse,
            sourceTokenMetadata,
            Logger,
            context
        );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipeline is filled by content from the JSON-response.
        leProcess.LinkTo(vdpPipeLine);

        metadataPipelines.Add(vdpPipeLine);

        var strPruefungPipeLine =
            new LePortalMetadataManager<StrpruefungProcessGetResponse>(
                dbManager,
                WorkerConfiguration,
                tenantName,
                dbManager.HandleProcessResponse,
                sourceTokenMetadata,
                Logger,
                context
            );


        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        // it's expected that this pipeline is filled by content from the JSON-response.
        leProcess.LinkTo(strPruefungPipeLine);

        metadataPipelines.Add(strPruefungPipeLine);

        // The returned list is what the download stage is linked from and what CompletionPipelines
        // waits on.
        return metadataPipelines;
    }

    /// <summary>
    /// Drives one run through the wired stages: it posts one mapped query per search request, then
    /// awaits completion stage by stage in link order. After the metadata stages it records one
    /// update-state row per type, then waits for the downloads. The finally block waits for the
    /// stages' internal work and cleans up the file manager on every exit, including the early
    /// return and a rethrown exception.
    /// </summary>
    private async Task CompletionPipelines(
        PerformContext? context,
        string ikHospital,
        IEnumerable<LePortalSearchRequest> searchRequests,
        string connectionString,
        LePortalRequestManager requestPl,
        IDataflowManager processPl,
        IList<IDataflowManager> metadataPipelines,
        IDataflowManager downloadPl,
        LePortalDataflowFileManager fileManager,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // Any stage without the Initialized flag ends the run with an information log; nothing
            // is posted, but the finally block still runs.
            if (
                !requestPl.Initialized
                || !processPl.Initialized
                || !downloadPl.Initialized
                || metadataPipelines.Any(p => !p.Initialized)
            )
            {
                Logger.LogInformation(
                    context?.BackgroundJob.Id,
                    "One of PipeLine is not initialized. Please check all conditions!"
                );
                return;
            }

            // Each search request becomes exactly one posted query.
            foreach (var searchRequest in searchRequests)
            {
                // A request without its own IK inherits the job's hospital IK; the request object
                // itself is changed, and MapQuery then copies the IK into the query.
                if (string.IsNullOrEmpty(searchRequest.IkNummer))
                {
                    searchRequest.IkNummer = ikHospital;
                }

                // Each query is mapped and posted in request order; MapQuery reads the
                // update-state table once per request.
                requestPl.Post(await MapQuery(searchRequest, connectionString).ConfigureAwait(false));
            }

            // The stages are awaited in link order, so each stage is awaited only after the stage
            // feeding it has completed.
            await requestPl.Completion().ConfigureAwait(false);

            Logger.LogInformation(
                context?.BackgroundJob.Id,
                "RequestPipeline: got {Counter} updated ProcessResponse of last Run!",
                requestPl.GetCounter()
            );

            await processPl.Completion().ConfigureAwait(false);
            // The process counter is stored on the instance as well as logged.
            HandledProcess = processPl.GetCounter();

            Logger.LogInformation(
                context?.BackgroundJob.Id,
                "ProcessPipeline: total {Counter} ProcessResponse will be handled in this Run!",
                processPl.GetCounter()
            );

            // The eight metadata stages are awaited together, since they all hang off the process
            // stage and none feeds another.
            await Task.WhenAll(metadataPipelines.Select(p => p.Completion()))
                .ConfigureAwait(false);

            // One context is used for all update-state rows written for this run.
            await using var db = new MDKMAppDbContext();
            db.InstanceConnectionString = connectionString;

            foreach (var metadataPipeline in metadataPipelines)
            {
                Logger.LogInformation(
                    context?.BackgroundJob.Id,
                    "Handle {Counter} Metadata of {MetadataPipelineDataType}",
                    metadataPipeline.GetCounter(),
                    metadataPipeline.DataType
                );

                // VorgangsType is what MapQuery matches on in the next run. A row written with
                // DataCount 0 is ignored there, so a run that found nothing for a type does not
                // move that type's "since last run" date.
                var entry = new tMdkLeProcessUpdateState
                {
                    VorgangsType = metadataPipeline.DataType,
                    UpdateTime = DateTime.Now,
                    DataCount = metadataPipeline.GetCounter(),
                    Queries = requestPl.RunDetail,
                    Responses = metadataPipeline.RunDetail
                };

                ArgumentNullException.ThrowIfNull(
                    db.tMdkLeProcessUpdateState,
                    nameof(db.tMdkLeProcessUpdateState)
                );

                // Saved once per metadata stage, so rows written before a failing save stay in the
                // table.
                await db.tMdkLeProcessUpdateState.AddAsync(entry, cancellationToken).ConfigureAwait(false);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            // The download stage is awaited last, after the update-state rows are stored.
            await downloadPl.Completion().ConfigureAwait(false);
            Logger.LogInformation(
                context?.BackgroundJob.Id,
                "Download Documents of {Counter} Processes!",
                downloadPl.GetCounter()
            );
        }
        catch (Exception ex)
        {
            Logger.LogError(
                context?.BackgroundJob.Id,
                ex,
                $"{nameof(LePortalProcessor)}::CompletionPipelines() aborted with exception."
            );
            throw;
        }
        finally
        {
            // Runs even after an exception or the early return, and waits for each stage's
            // internal work before the file manager is cleaned up.
            await processPl.WaitForInternalCompletion().ConfigureAwait(false);
            await Task.WhenAll(metadataPipelines.Select(p => p.WaitForInternalCompletion()))
                .ConfigureAwait(false);
            await downloadPl.WaitForInternalCompletion().ConfigureAwait(false);
            await fileManager.Cleanup(context).ConfigureAwait(false);
            // Sum of the eight metadata stage times, starting from TimeSpan.Zero; with stage times
            // of 2s and 3s and six of zero the total is 5s.
            var metadataRunningTime = metadataPipelines.Aggregate(TimeSpan.Zero,
                (current, metadataPl) => current + metadataPl.TimeSum);

            // Summary line with count and time per stage plus the file manager's
            // downloaded-document total.
            Logger.LogDebug(
                context?.BackgroundJob.Id,
                "Request={Counter1}/{RequestPlTimeSum}, Process={Counter2}/{ProcessPlTimeSum}, Metadata={Sum}/{TimeSum}, Download={Counter3}/{DownloadPlTimeSum}, Downloaded={DownloadedCount} ",
                requestPl.GetCounter(),
                requestPl.TimeSum,
                processPl.GetCounter(),
                processPl.TimeSum,
                metadataPipelines.Sum(p => p.GetCounter()),
                metadataRunningTime,
                downloadPl.GetCounter(),
                downloadPl.TimeSum,
                fileManager.DownloadedDocuments
            );
        }
    }


    /// <summary>
    /// Turns one search request into a portal query: plain fields are copied, and each date filter
    /// is then chosen by a fixed precedence. The order is AddDays relative to today, then the
    /// last-run date, then an explicit date. If none of the three is set, the filter stays unset.
    /// </summary>
    public async Task<ProcessSearchQuery> MapQuery(
        LePortalSearchRequest searchRequest,
        string connectionString
    )
    {
        // These fields are copied unchanged; only the date ranges below need resolving.
        var query = new ProcessSearchQuery
        {
            Herkunft = searchRequest.Herkunft,
            Offset = searchRequest.Offset,
            Limit = searchRequest.Limit,
            VorgangsTyp = searchRequest.VorgangsTypEnum,
            FallNr = searchRequest.FallNr,
            Auftragsnummer = searchRequest.Auftragsnummer,
            Status = searchRequest.Status,
            IkNummer = searchRequest.IkNummer,
            VorgangsStatus = searchRequest.VorgangsStatus,
            BearbeiterBenutzerName = searchRequest.BearbeiterBenutzerName,
            Name = searchRequest.Name
        };

        DateTime? lastUpdateDate;

        await using (var db = new MDKMAppDbContext())
        {
            db.InstanceConnectionString = connectionString;

            ArgumentNullException.ThrowIfNull(
                db.tMdkLeProcessUpdateState,
                nameof(db.tMdkLeProcessUpdateState)
            );

            // Takes the newest update-state row for this request's process type that recorded at
            // least one item.
            var updateState = await db
                .tMdkLeProcessUpdateState.OrderByDescending(p => p.UpdateTime)
                .FirstOrDefaultAsync(p =>
                        p.VorgangsType == searchRequest.VorgangsTyp
                        && p.DataCount != 0)
                .ConfigureAwait(false);

            // Never null after this line: with no matching row, for example on a first run, the
            // value is the fixed minimum date of the field.
            lastUpdateDate = updateState?.UpdateTime ?? _minDate;
        }

        // Only whether the SinceLastRun field is non-null decides that branch, not its value. An
        // AddDays value beats both other options for the same bound.
        if (searchRequest.UpdateBisAddDays != null)
        {
            // AddDays counts from midnight of the current local date; for example -3 on the 10th
            // gives midnight of the 7th, and a positive value gives a future date.
            query.UpdateBis = DateTimeOffset.Now.Date.AddDays((double)searchRequest.UpdateBisAddDays);
        }
        else if (searchRequest.UpdateBisSinceLastRun != null)
        {
            query.UpdateBis = lastUpdateDate;
        }
        else if (searchRequest.UpdateBisDateTime != null)
        {
            query.UpdateBis = searchRequest.UpdateBisDateTime;
        }

        // The same three-way precedence repeats for every bound below; the last-run option always
        // uses the single lastUpdateDate read above.
        if (searchRequest.UpdateVonAddDays != null)
        {
            query.UpdateVon = DateTimeOffset.Now.Date.AddDays((double)searchRequest.UpdateVonAddDays);
        }
        else if (searchRequest.UpdateVonSinceLastRun != null)
        {
            query.UpdateVon = lastUpdateDate;
        }
        else if (searchRequest.UpdateVonDateTime != null)
        {
            query.UpdateVon = searchRequest.UpdateVonDateTime;
        }

        // Creation-date bounds follow the same precedence as the update bounds.
        if (searchRequest.ErstelltAmBisAddDays != null)
        {
            query.ErstelltAmBis = DateTimeOffset.Now.Date.AddDays(
                (double)searchRequest.ErstelltAmBisAddDays
            );
        }
        else if (searchRequest.ErstelltAmBisSinceLastRun != null)
        {
            query.ErstelltAmBis = lastUpdateDate;
        }
        else if (searchRequest.ErstelltAmBisDateTime != null)
        {
            query.ErstelltAmBis = searchRequest.ErstelltAmBisDateTime;
        }

        if (searchRequest.ErstelltAmVonAddDays != null)
        {
            query.ErstelltAmVon = DateTimeOffset.Now.Date.AddDays(
                (double)searchRequest.ErstelltAmVonAddDays
            );
        }
        else if (searchRequest.ErstelltAmVonSinceLastRun != null)
        {
            query.ErstelltAmVon = lastUpdateDate;
        }
        else if (searchRequest.ErstelltAmVonDateTime != null)
        {
            query.ErstelltAmVon = searchRequest.ErstelltAmVonDateTime;
        }

        if (searchRequest.FristBisAddDays != null)
        {
            query.FristBis = DateTimeOffset.Now.Date.AddDays((double)searchRequest.FristBisAddDays);
        }
        else if (searchRequest.FristBisSinceLastRun != null)
        {
            query.FristBis = lastUpdateDate;
        }
        else if (searchRequest.FristBisDateTime != null)
        {
            query.FristBis = searchRequest.FristBisDateTime;
        }

        // The deadline lower bound follows the same pattern as the upper bound above it.
        if (searchRequest.FristVonAddDays != null)
        {
            query.FristVon = DateTimeOffset.Now.Date.AddDays((double)searchRequest.FristVonAddDays);
        }
        else if (searchRequest.FristVonSinceLastRun != null)
        {
            query.FristVon = lastUpdateDate;
        }
        else if (searchRequest.FristVonDateTime != null)
        {
            query.FristVon = searchRequest.FristVonDateTime;
        }

        // GesperrtAm is a single date, not a range, but is resolved with the same precedence.
        if (searchRequest.GesperrtAmAddDays != null)
        {
            query.GesperrtAm = DateTimeOffset.Now.Date.AddDays((double)searchRequest.GesperrtAmAddDays);
        }
        else if (searchRequest.GesperrtAmSinceLastRun != null)
        {
            query.GesperrtAm = lastUpdateDate;
        }
        else if (searchRequest.GesperrtAmDateTime != null)
        {
            query.GesperrtAm = searchRequest.GesperrtAmDateTime;
        }

        // The query is posted to the request stage by CompletionPipelines.
        return query;
    }

    /// <summary>
    /// The base-class overload without search requests always throws here; the job registered by
    /// Register calls the overload that takes the search requests.
    /// </summary>
    public override Task Execute(
        PerformContext? context,
        string tenantName,
        CancellationToken cancellationToken
    )
    {
        throw new NotImplementedException(
            "This method is not implemented in this class - Use Execute(string tenantName, IList<LePortalSearchRequest> searchRequests, CancellationToken cancellationToken)"
        );
    }
}
