/*
 * Runs as a Hangfire background job, once per tenant. It moves files that match a pattern from a
 * source folder into a target folder, renaming each with the connection name and the MD5 of its
 * content. It then runs an external import executable on the target folder, waits until the moved
 * files can be opened exclusively, and archives them. Each archived file is recorded in the tenant
 * database and a state entry is updated. Execute must call LoadConfiguration first, because the
 * path, pattern and network-credential properties it fills are read by every later step. When
 * network credentials are configured, the whole import runs under impersonation of that user.
 */
using Hangfire.Server;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Backend.Processor._301.Helper;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Common.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;
using Serilog.Context;
using Torrador.MDKM.Common.Helper;
using Torrador.Hangfire.Extensions;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.FileTransfer.Service.Common;
using Hangfire.Storage.Monitoring;
using Torrador.MDKM.Common.Security.Encryption;

namespace Torrador.FileTransfer.Service.Backend.Processor._301;

public class Import21Processor : BaseBackgroundProcessor<Import21Processor>
{
    public static bool Activated { get; set; } = true;
    /// <summary>
    /// Only the file name is uppercased here; Import2Db finds running instances by process name
    /// without the extension, not through this value.
    /// </summary>
    private static string ImportExe { get; } = "3MMDKAssistent.EXE".ToUpper();

    /// <summary>
    /// Set to true only in LoadConfiguration, and only when both a network user name and a password
    /// are configured. Execute reads it to choose between impersonation and a direct run, and to
    /// undo impersonation in its finally block.
    /// </summary>
    private bool UseNetworkDrive { get; set; }

    protected string Paragraph => "§21";

    /// <summary>
    /// This and StateName are passed to ImportServiceHelper.UpdateState once a run has archived and
    /// logged its files.
    /// </summary>
    public static string StateDescription => "letzter §21 Import am:";

    public static string StateName => "last21ImportDate";
    private string SourcePath { get; set; } = string.Empty;
    private string TargetPath { get; set; } = string.Empty;

    private string SourceKhPath { get; set; } = string.Empty;

    private string SourceKkPath { get; set; } = string.Empty;

    private string ConnectionName { get; set; } = string.Empty;

    private string ImportExePath { get; set; } = string.Empty;

    private string IncludePattern { get; set; } = string.Empty;

    private string NetworkUserName { get; set; } = string.Empty;

    private string NetworkPassword { get; set; } = string.Empty;

    public Import21Processor(IServiceProvider serviceProvider,
        Configuration.WorkerConfiguration workerConfiguration,
        ConfigManager configManager,
        ILogger<Import21Processor> logger) : base(serviceProvider, workerConfiguration, configManager, logger)
    {
    }

    public Import21Processor()
    {
    }

#pragma warning disable 1591
    /// <summary>
    /// Re-reads the config file on every call, then fills the instance properties for the tenant.
    /// It returns false, after logging, when the tenant has no connection, when the tenant or its
    /// §21 section is missing (the resulting exceptions are caught below), or when the source path
    /// check yields null.
    /// </summary>
    protected bool LoadConfiguration(PerformContext context, string tenantName)
    {
        try
        {
            ConfigManager.ReadConfigFile();

            Connection? connection = ConfigManager
                .GetConnectionsLst()
                .FirstOrDefault(c => c.Name == tenantName);
            if (connection is null)
            {
                return false;
            }

            Import21Config config = GetConfig(tenantName);
            // A null section throws here, and the catch below turns that into a false result.
            ArgumentNullException.ThrowIfNull(config, "config");

            TargetPath = config.Target;
            SourcePath = config.Source;
            ImportExePath = string.IsNullOrEmpty(config.PathExe)
                ? Path.Combine(WorkerConfiguration.MDKMAppPath, "Import21")
                : config.PathExe;
            IncludePattern = config.IncludePattern;
            ImportExePath = Path.Combine(ImportExePath, ImportExe);

            ConnectionName = connection.Name;
            bool? res = CheckLocalPath(SourcePath);
            // null aborts the load. true leaves the network settings untouched. Any other result
            // (false) reads the configured network user and decrypts the password.
            switch (res)
            {
                case null:
                    Logger.LogError(context?.BackgroundJob.Id, "Target Folder \"{SourcePath}\" is not valid", SourcePath);
                    return false;
                case true:
                    break;
                default:
                    UseNetworkDrive = !string.IsNullOrEmpty(config.NetworkUser.Username) && !string.IsNullOrEmpty(config.NetworkUser.Password);
                    NetworkUserName = config.NetworkUser.Username;
                    NetworkPassword = SimpleAes.Decrypt(config.NetworkUser.Password);
                    break;
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(context?.BackgroundJob.Id, "{Type} LoadConfiguration: {Message}", GetType(), ex.Message);
            return false;
        }
    }
#pragma warning restore 1591

    /// <summary>
    /// The attribute is supplemented by the explicit monitoring-API check below, so an overlapping
    /// run of this job type exits before touching any files.
    /// </summary>
    [SkipWhenPreviousJobIsRunning]
    public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
    {
        Thread.CurrentThread.Name = "Import21Processor_" + tenantName;
        using (LogContext.PushProperty("Instance", tenantName))
        {
            try
            {
                // Skip job if another one is already running
                if (context != null)
                {
                    // Fetches every processing job (range 0 to int.MaxValue), excludes the current
                    // job, and keeps only jobs of this same processor type. Any of those still in
                    // processing state causes a skip.
                    bool anotherJobRunning = context.Storage
                        .GetMonitoringApi()
                        .ProcessingJobs(0, int.MaxValue)
                        .Where(j => j.Key != context.BackgroundJob.Id)
                        .Select(j => j.Value)
                        .Where(j => j.Job.Type == GetType())
                        .ToList().Any(j => j.InProcessingState);

                    if (anotherJobRunning)
                    {
                        Logger.LogWarning(context.BackgroundJob.Id,
                            "Another job of the same type is already running. This job will be skipped. Only one job of Import21Processor is allowed at the same time.");
                        return; // skip job
                    }
                }

                if (!LoadConfiguration(context, tenantName))
                {
                    Logger.LogError(context?.BackgroundJob.Id, "{Type}: Configuration of '{TenantName}' is invalid. Import process will be aborted", GetType(), tenantName);
                    return;
                }

                // In case there is no tenant configured with ImportService §21 stop and inform
                Connection? connection = ConfigManager.GetConnection(tenantName);
                if (connection == null)
                {
                    Logger.LogError(context?.BackgroundJob.Id, "ImportService §21 ${TenantName} : Database not found or File Directory not exist", tenantName);
                    return;
                }

                // The database context is disposed asynchronously when the enclosing using scope
                // ends, after the import and logging have completed.
                await using IAsyncDisposable dbDisposable = new MDKMAppDbContext().AsAsyncDisposable(out MDKMAppDbContext db);

                db.InstanceConnectionString = DatabaseConnectionHelper.BuildConnectionString(
                    ConfigManager.GetConnection(tenantName));

                if (UseNetworkDrive)
                {
                    // Network Drive Impersonation
                    string domain = null;
                    string username = NetworkUserName;
                    if (NetworkUserName.Contains('\\'))
                    {
                        domain = NetworkUserName.Split('\\')[0];
                        username = NetworkUserName.Split('\\')[1];
                    }
                    else if (NetworkUserName.Contains('@'))
                    {
                        domain = NetworkUserName.Split('@')[1];
                        username = NetworkUserName.Split('@')[0];
                    }

                    // CheckSetting runs inside the impersonated delegate, so folder creation and
                    // the executable check use the network identity. When it fails, a completed
                    // task is returned and nothing is imported.
                    await ImpersonateUser.Impersonate(domain, username, NetworkPassword, () => CheckSetting(Logger, context)
                        ? ImportAndLog(TargetPath, SourcePath, ImportExePath, db, ConnectionName, IncludePattern, Logger, context, cancellationToken)
                        : Task.CompletedTask).ConfigureAwait(false);
                }
                else
                {
                    if (CheckSetting(Logger, context))
                    {
                        await ImportAndLog(TargetPath, SourcePath, ImportExePath, db, ConnectionName, IncludePattern, Logger, context, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging, so Hangfire records the job as failed
                // and applies its retry handling.
                Logger.LogError(context?.BackgroundJob.Id, ex, "An error occurred in Import301Processor::Execute");
                throw;
            }
            finally
            {
                // Runs on every exit path, including exceptions thrown from the import, so the
                // thread does not stay impersonated.
                if (UseNetworkDrive)
                {
                    ImpersonateUser.UndoImpersonation();
                }
            }
        }
    }

    /// <summary>
    /// Registers the job.
    /// </summary>
    /// <param name="pollingInterval">The polling interval.</param>
    /// <param name="queueName">Name of the queue.</param>
    /// <param name="tenantName">Name of the tenant.</param>
    /// <returns></returns>
    public static string Register(TimeSpan pollingInterval, string queueName, string tenantName)
    {
        return RegisterJob(pollingInterval, tenantName, queueName);
    }

    /// <summary>
    /// Throws when the tenant is unknown; LoadConfiguration catches this. The returned §21 section
    /// can still be null, which LoadConfiguration checks next.
    /// </summary>
    private Import21Config GetConfig(string tenantName)
    {
        GlobalTenantConfig? tenant = WorkerConfiguration.GetTenant(tenantName);

        if (tenant is null)
        {
            throw new Exception("Can not found configuration for Tenant '" + tenantName + "'.");
        }
        return tenant.ImportService21;
    }

    /// <summary>
    /// Example: fullPath " D:\in ", an executable in "C:\App\Import21" and connection "T1" give "
    /// -batch  -i 'D:\in'  -w 'C:\App\Import21'  -c T1". The working-directory argument is the
    /// executable's own folder, and the connection name is appended without quotes.
    /// </summary>
    private static string BuildArgString4Exe(string fullPath, string importExePath, string connectionName, ILogger logger, PerformContext context)
    {
        logger.LogInformation("Start import 21;");

        logger.LogInformation(context?.BackgroundJob.Id, "Connection name: {ConnectionName}", connectionName);

        // import erfordert eine einzeilige Angabe ohne Zeilenumbruch!
        string argstring = " -batch " +
                           " -i '" + fullPath.Trim() + "' ";

        FileInfo importExeInfo = new FileInfo(importExePath);

        argstring += " -w '" + importExeInfo.DirectoryName + "' ";
        logger.LogInformation(context?.BackgroundJob.Id, "-c ConnectionName: {ArgString} |||| {ConnectionName}", argstring, connectionName);

        argstring += " -c " + connectionName;

        return argstring;
    }

    /// <summary>
    /// Cancellation is checked only once, before enumeration starts. GetFiles searches the top
    /// level only, with the usual wildcard pattern. Example: connection "T1", MD5 "abc" and file
    /// "a.xml" give the name modifier "T1_abc_a.xml", which is handed to FileHelper.MoveFile. Files
    /// whose move fails are not yielded, so the caller never sees them.
    /// </summary>
    protected static async IAsyncEnumerable<string> MoveFileFromSource2TargetFolder(string sourceFolder, string targetPath,
                                                        string connectionName, string includePattern,
                                                        ILogger logger, PerformContext? context, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            yield break;
        }

        string[] files = Directory.GetFiles(sourceFolder, includePattern);
        foreach (string file in files)
        {
            string fileName = Path.GetFileName(file);
            string md5 = ImportServiceHelper.GetMd5OfFileContent(file);
            string nameModifier = $"{connectionName}_{md5}_{fileName}";
            (string? movedFile, bool success) = await FileHelper.MoveFile(file, targetPath, logger, true, nameModifier).ConfigureAwait(false);
            if (success)
            {
                yield return movedFile!;
            }
        }
    }

    /// <summary>
    /// Creates the source and target folders when they are missing. It returns false, after
    /// logging, when the import executable is absent (the throw below is caught by this method's
    /// own handler) or when folder creation fails.
    /// </summary>
    private bool CheckSetting(ILogger logger, PerformContext context)
    {
        try
        {
            // check if source folder exist, if not create it
            if (!Directory.Exists(SourcePath))
            {
                logger.LogInformation(context?.BackgroundJob.Id, "Source Folder \"{SourcePath}\" is not exist, create it", SourcePath);
                Directory.CreateDirectory(SourcePath);
            }
            // check if target folder exist, if not create it
            if (!Directory.Exists(TargetPath))
            {
                logger.LogInformation(context?.BackgroundJob.Id, "Target Folder \"{TargetPath}\" is not exist, create it", TargetPath);
                Directory.CreateDirectory(TargetPath);
            }

            // check if Import.Exe exists
            if (!File.Exists(ImportExePath))
            {
                logger.LogError(context?.BackgroundJob.Id, "\"{ImportExePath}\" can not found!", ImportExePath);
                throw new Exception($"{GetType()}: \"{ImportExePath}\" kann nicht gefunden!");
            }

            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred during Import21Processor::CheckSetting");
            return false;
        }
    }

    /// <summary>
    /// Returns false without starting the executable on cancellation, or when an instance of the
    /// import program survives the kill attempt. A missing executable or target folder throws
    /// instead; that exception is not caught here and reaches Execute, which logs and rethrows it.
    /// </summary>
    protected static async Task<bool> Import2Db(string targetPath, string importExePath, string connectionName, ILogger logger, PerformContext? context, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Every process on the machine with this name is killed, whoever started it. A failed kill
        // is logged and the loop continues with the next process.
        List<int> processIds = Process.GetProcessesByName("3MMDKAssistent").Select(p => p.Id).ToList();
        foreach (int processId in processIds)
        {
            logger.LogWarning("Found running 3MMDKAssistent.exe process! Killing it now!");
            try
            {
                Process.GetProcessById(processId).Kill();
            }
            catch (Exception e)
            {
                logger.LogError(e, "An error occurred during Import21Processor::Import2Db()");
            }
        }

        // ensure only one 3MMDKAssistent.exe process is running to make sure there is no collision
        if (Process.GetProcessesByName("3MMDKAssistent").Any())
        {
            logger.LogError("3MMDKAssistent.exe is still running! Can not start new import process!");
            return false;
        }

        // check if Import.Exe exists
        if (!File.Exists(importExePath))
        {
            logger.LogError(context?.BackgroundJob.Id, "\"{ImportExePath}\" can not found!", importExePath);
            throw new Exception("Import21Processor: \"" + importExePath + "\" kann nicht gefunden!");
        }

        // Importquelle existiert?
        if (!Directory.Exists(targetPath))
        {
            logger.LogError(context?.BackgroundJob.Id, "Target Folder \"{TargetPath}\" is not exist!", targetPath);
            throw new Exception("Import21Processor: Target Folder \"" + targetPath + "\" is not exist!");
        }

        string argString = BuildArgString4Exe(targetPath, importExePath, connectionName, logger, context);
        // The import program is always pointed at the whole target folder, not at individual
        // files. How long this await waits on the process depends on StartImportExe.
        await ImportServiceHelper.StartImportExe(importExePath, argString, logger, context).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Order matters: move files, run the import, wait for the files to be released, then archive
    /// and log them. An empty move result returns before the executable runs, so the state date is
    /// not updated on runs that found nothing.
    /// </summary>
    private static async Task ImportAndLog(string targetPath, string sourcePath, string importExePath,
                                           MDKMAppDbContext db, string connectionName, string includePattern, ILogger logger, PerformContext context,
                                           CancellationToken cancellationToken)
    {
        // Checked before any file is moved, so a missing log table throws before the source folder
        // changes.
        ArgumentNullException.ThrowIfNull(db.TMdkImportServiceLog, "db.TMdkImportServiceLog");

        IList<string> targetFiles = new List<string>();

        await foreach (string? file in MoveFileFromSource2TargetFolder(sourcePath, targetPath, connectionName,
                                                                       includePattern, logger, context,
                                                                       cancellationToken).ConfigureAwait(false))
        {
            targetFiles.Add(file);
        }

        if (!targetFiles.Any())
        {
            logger.LogInformation("{Type}: Keine Dateien zu importieren", typeof(Import21Processor));
            return;
        }

        if (!await Import2Db(targetPath, importExePath, connectionName, logger, context, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // make sure all files all readable and not locked
        bool filesUnlocked = await AreFilesUnlocked(targetFiles, logger, context, cancellationToken).ConfigureAwait(false);
        if (!filesUnlocked)
        {
            // error is logged within AreFilesUnlocked
            return;
        }

        // Move db imported files to archive
        await foreach (string? movedFile in ImportServiceHelper.MoveFile2Archive(logger, context, connectionName, targetPath, false, connectionName, false, cancellationToken).ConfigureAwait(false))
        {
            logger.LogInformation(context?.BackgroundJob.Id, "File moved to archive: {TargetFile}", movedFile);

            FileInfo fileInfo = new FileInfo(movedFile);
            string md5 = ImportServiceHelper.GetMd5OfFileContent(fileInfo.FullName);
            db.TMdkImportServiceLog.Add(new tMdkImportServiceLog
                                        {
                                            Filename = movedFile,
                                            FilenameAfter = fileInfo.Name,
                                            Lastmodified = fileInfo.LastWriteTime,
                                            ImportDate = DateTime.Now,
                                            Status = 1,
                                            Category = "§21",
                                            Checksum = md5
                                        });
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await ImportServiceHelper.UpdateState(db, StateName, StateDescription, logger, context).ConfigureAwait(false);
    }

    /// <summary>
    /// Prüft, ob die Dateien nach dem Import wieder entsperrt sind, d.h. vom Import-Programm freigegeben wurden.
    /// Es wird bis zu zehnmal im Abstand von einer Sekunde geprüft.
    /// </summary>
    /// <param name="targetFiles">Liste von Files, welche überprüft werden.</param>
    /// <param name="logger">ObjektInstanz zum Logs anlegen.</param>
    /// <param name="context">Kontext jobs.</param>
    /// <param name="cancellationToken">AbbruchCancellationToken.</param>
    /// <returns>True wenn Datei entsperrt ist; ansonsten false.</returns>
    private static async Task<bool> AreFilesUnlocked(IList<string> targetFiles, ILogger logger,
                                                     PerformContext? context,
                                                     CancellationToken cancellationToken)
    {
        // Trace: if all files are free at first, the loop runs once without delay, rechecks and
        // returns true. If a file stays locked, there are up to ten delayed rechecks of about one
        // second each. Cancellation during Task.Delay throws, which the catch turns into false.
        try
        {
            int retries = 0;
            // Its recommended to check if file is in use before moving it, set initial value for do while loop
            bool isFileInUse = targetFiles.Select(f => new FileInfo(f)).Any(f => IsFileInUseGeneric(f, logger, context));

            do
            {
                if (isFileInUse)
                {
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                }

                isFileInUse = targetFiles.Select(f => new FileInfo(f)).Any(f => IsFileInUseGeneric(f, logger, context));
                retries++;
            } while (isFileInUse && retries < 10 && !cancellationToken.IsCancellationRequested);

            if (!isFileInUse)
            {
                return true;
            }

            // error!
            logger.LogError("File is in use, can not move to archive");
            return false;
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred during Import21Processor::AreFilesUnlocked()");
            return false;
        }
    }

    private static bool IsFileInUseGeneric(FileInfo file, ILogger logger, PerformContext? context)
    {
        try
        {
            logger.LogTrace(context?.BackgroundJob.Id, "Check if file is in use: {File}", file.FullName);
            // FileShare.None makes the open fail with an IOException while any other handle is
            // open. FileNotFoundException derives from IOException, so a missing file also counts
            // as in use. Other exceptions, such as denied access, propagate to AreFilesUnlocked,
            // which returns false.
            using (file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
            {
            }
        }
        catch (IOException) // the file is unavailable because it is: still being written to or being processed by another thread or does not exist (has already been processed)
        {
            logger.LogWarning(context?.BackgroundJob.Id, "File is in use: {File}", file.FullName);
            return true;
        }

        logger.LogInformation(context?.BackgroundJob.Id, "File is not in use: {File}", file.FullName);
        return false;
    }
}
