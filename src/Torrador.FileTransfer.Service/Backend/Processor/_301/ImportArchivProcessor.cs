/*
 * Imports ANFM and MBEG messages for one tenant from archived files in a Hangfire recurring job.
 * Execute first loads the configuration and builds the tenant connection. It then skips the run
 * when a program-state row shows the archive import already happened, unless ForceExecute is set.
 * A static RunningInstance blocks overlapping runs in the process. The import can run under an
 * impersonated network user. ExecuteImportJob scans the [Archiv] and [KK]\[ArchivKK] folders under
 * TargetPath with two files in parallel. Each file is recorded per category in the import log,
 * keyed by file name and MD5. A run that ends without an exception writes a state entry for
 * ProcessName through ImportServiceHelper.UpdateState.
 */
using System.Runtime.InteropServices;
using Hangfire;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Torrador.FileTransfer.Service.Backend.Processor._301.Helper;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.FileTransfer.Service.Common;
using Torrador.FileTransfer.Service.Common.Database.Extensions;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;
using Serilog.Context;
using System.Text.RegularExpressions;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using System.Linq.Expressions;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Helper;

namespace Torrador.FileTransfer.Service.Backend.Processor._301
{
    public class ImportArchivProcessor : Import301Processor
    {
        public string ConnectionName { get; set; } = string.Empty;
        public DateTime TimeFilter { get; set; } = new DateTime(2000, 1, 1);
        public ImportArchivProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, MessageHelper301 messageHelper301, ILogger<ImportArchivProcessor> logger)
            : base(serviceProvider, workerConfiguration, configManager, messageHelper301, logger)
        {
        }

        /// <summary>
        /// When true, the status check returns false, so the import runs again even though a state
        /// row for this tenant exists.
        /// </summary>
        public bool ForceExecute { get; set; }

        public ImportArchivProcessor()
        {
            // for hangfire
        }

        [SkipWhenPreviousJobIsRunning]
        public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
        {
            // RunningInstance is static, so while any instance in this process is importing, every
            // other run returns here, whatever the tenant. It is only set further down, after the
            // configuration and status checks.
            if (RunningInstance != null)
            {
                return;
            }
            Thread.CurrentThread.Name = $"ImportArchivProcessor_{tenantName}";
            using (LogContext.PushProperty("Instance", tenantName))
            {
                // This flag gates the state update in finally. An early return after db is
                // created, such as a skip at the status check, leaves it true, so the state is
                // still written.
                bool noException = true;
                MDKMAppDbContext? db = null;
                try
                {
                    // Check configuration
                    if (!LoadConfiguration(tenantName, Logger, context))
                    {
                        Logger.LogError(context?.BackgroundJob.Id, "{Type}: Configuration of '{TenantName}' is invalid. ImportArchive process will be aborted", GetType(), tenantName);
                        return;
                    }

                    var connection = ConfigManager.GetConnection(tenantName);
                    // A missing connection throws here; the catch then clears noException, and db
                    // is still null, so no state is written.
                    ArgumentNullException.ThrowIfNull(connection, nameof(connection));
                    var connectionString = DatabaseConnectionHelper.BuildConnectionString(connection);

                    db = new MDKMAppDbContext();
                    db.InstanceConnectionString = connectionString;
                    // True means a state row for this tenant already exists and ForceExecute is
                    // off, so nothing is imported.
                    if (await CheckStatusOfAnfmImportArchiv(tenantName, ProcessName, db, Logger, context).ConfigureAwait(false))
                    {
                        return;
                    }
                    RunningInstance = this;
                    // Execute import job
                    if (UseNetworkDrive)
                    {
                        string? domain = null;
                        string userNameWithoutDomain = NetworkUserName;
                        if (NetworkUserName.Contains('\\'))
                        {
                            domain = NetworkUserName.Split('\\')[0];
                            userNameWithoutDomain = NetworkUserName.Split('\\')[1];
                        }
                        else if (NetworkUserName.Contains('@'))
                        {
                            domain = NetworkUserName.Split('@')[1];
                            userNameWithoutDomain = NetworkUserName.Split('@')[0];
                        }
                        // The whole import runs inside the impersonation callback. The return then
                        // goes through finally, which also undoes the impersonation.
                        await ImpersonateUser.Impersonate(domain, userNameWithoutDomain, NetworkPassword, () => ExecuteImportJob(db, tenantName, Logger, context, cancellationToken)).ConfigureAwait(false);
                        return;
                    }
                    await ExecuteImportJob(db, tenantName, Logger, context, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(context?.BackgroundJob.Id, ex, $"An error occurred in ImportArchivProcessor::{nameof(Execute)}");
                    noException = false;
                }
                finally
                {
                    // Clearing RunningInstance in finally frees the process-wide guard after
                    // failures as well as after normal completion.
                    RunningInstance = null;
                    if (UseNetworkDrive)
                    {
                        ImpersonateUser.UndoImpersonation();
                    }
                    // An await using on a null db is skipped, so the early-return paths before the
                    // context exists need no special case.
                    await using (db)
                    {
                        if (noException && db != null)
                        {
                            // Set the import to now
                            await ImportServiceHelper.UpdateState(db, ProcessName, $"Import ANFM Nachrichten von Archiv für Tenant {tenantName}.", Logger, context).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The job id is built from the tenant, so registering again for the same tenant replaces
        /// that recurring job. Hangfire constructs the processor with the parameterless constructor
        /// and passes a null PerformContext.
        /// </summary>
        public static string Register(string tenantName, string queueName)
        {
            var jobId = $"{nameof(ImportArchivProcessor)}_{tenantName}";
            RecurringJob.AddOrUpdate(jobId, queueName, () => new ImportArchivProcessor().Execute(null!, tenantName, CancellationToken.None), CronInfo.ConvertFromPeriodRecurrence(new TimeSpan()).CronExpression, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
            return jobId;
        }

        public static ImportArchivProcessor? RunningInstance { get; private set; }

        /// <summary>
        /// ProcessName is both the Category of ANFM import-log rows and the PropertieName that the
        /// status check looks for; ProcessNameMbeg is only used as a log category.
        /// </summary>
        private static string ProcessName = "AnfmArchiv";

        private static string ProcessNameMbeg = "MbegArchiv";

        private async Task ExecuteImportJob(MDKMAppDbContext db, string tenantName, Microsoft.Extensions.Logging.ILogger logger, PerformContext? context, CancellationToken cancellationToken)
        {
            int msgTotalAnfm = 0;
            int msgTotalMbeg = 0;
            int fileCount = 0;
            string archivPath = Path.Combine(TargetPath, "[Archiv]");
            string kkPath = Path.Combine(TargetPath, "[KK]", "[ArchivKK]");
            // Missing folders yield empty sequences. EnumerateFiles lists only the top level of
            // each folder, and archive files come before the KK files in the concatenated
            // sequence.
            IEnumerable<string> kkFilenames = !Directory.Exists(kkPath) ?
                new List<string>()
                : Directory.EnumerateFiles(kkPath);
            IEnumerable<string> archivFilenames = !Directory.Exists(archivPath) ?
                new List<string>()
                : Directory.EnumerateFiles(archivPath);

            // Each file gets its own DbContext sharing the outer connection string, because one
            // context cannot be used by parallel tasks. The shared counters are only changed
            // through Interlocked.
            await Parallel.ForEachAsync(Enumerable.Concat(archivFilenames, kkFilenames), new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = cancellationToken }, async (file, cToken) =>
            {
                try
                {
                    await using var innerDbDisposable = new MDKMAppDbContext().AsAsyncDisposable(out MDKMAppDbContext innerDb).ConfigureAwait(false);
                    innerDb.InstanceConnectionString = db.InstanceConnectionString;

                    FileInfo fileInfo = new(file);
                    string fileName = fileInfo.Name;
                    // The deduplication key is FilenameAfter, Category and this content checksum.
                    // A file whose name stays the same but whose content changes is imported
                    // again.
                    string md5 = ImportServiceHelper.GetMd5OfFileContent(fileInfo.FullName);
                    var log = await innerDb.TMdkImportServiceLog.AsNoTracking().FirstOrDefaultAsync(l => l.FilenameAfter == fileName && l.Category == ProcessName && l.Checksum == md5, cToken).ConfigureAwait(false);
                    string originalFileName = GetOriginalFileName(fileName, tenantName);
                    bool imported = false;
                    if (log is null)
                    {
                        // A negative count leaves Status at -1, and zero or more sets it to 1.
                        // Only positive counts go into the totals: -1 adds 0, and 3 adds 3.
                        var count = await ImportAnfmOrMbegMessage<ANFM>(innerDb, file, logger, context, cToken).ConfigureAwait(false);
                        log = new tMdkImportServiceLog
                        {
                            Filename = originalFileName,
                            FilenameAfter = fileName,
                            Lastmodified = fileInfo.LastWriteTime,
                            ImportDate = DateTime.Now,
                            Category = ProcessName,
                            Status = -1,
                            Checksum = md5,
                        };
                        log.Status = count >= 0 ? 1 : log.Status;


                        Interlocked.Add(ref msgTotalAnfm, count > 0 ? count : 0);
                        imported = true;
                        // The log row is written even with Status -1. The lookup above ignores
                        // Status, so a failed file is not retried on later runs.
                        innerDb.TMdkImportServiceLog.AddOrUpdate(log);
                    }
                    // The same file is read a second time for MBEG messages, with its own log
                    // entry, so either category can be missing independently.
                    var logMbeg = await innerDb.TMdkImportServiceLog.AsNoTracking().FirstOrDefaultAsync(l => l.FilenameAfter == fileName && l.Category == ProcessNameMbeg && l.Checksum == md5, cToken).ConfigureAwait(false);
                    if (logMbeg is null)
                    {
                        var count = await ImportAnfmOrMbegMessage<MBEG>(innerDb, file, logger, context, cToken).ConfigureAwait(false);
                        if (logMbeg is null)
                        {
                            logMbeg = new tMdkImportServiceLog
                            {
                                Filename = originalFileName,
                                FilenameAfter = fileName,
                                Lastmodified = fileInfo.LastWriteTime,
                                ImportDate = DateTime.Now,
                                Category = ProcessNameMbeg,
                                Status = -1,
                                Checksum = md5,
                            };
                        }

                        logMbeg.Status = count >= 0 ? 1 : logMbeg.Status;
                        Interlocked.Add(ref msgTotalMbeg, count > 0 ? count : 0);
                        imported = true;
                        innerDb.TMdkImportServiceLog.AddOrUpdate(logMbeg);
                    }
                    // fileCount counts files in which at least one of the two categories was newly
                    // imported during this run.
                    if (imported)
                    {
                        Interlocked.Increment(ref fileCount);
                    }
                    // One save per file, and the catch below logs a failure and keeps the loop
                    // going, so one bad file does not stop the others.
                    await innerDb.SaveChangesAsync(cToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogCritical(context?.BackgroundJob.Id, ex, $"An error occurred in Parallel::{nameof(ExecuteImportJob)}()");
                }
            }).ConfigureAwait(false);

            logger.LogInformation(context?.BackgroundJob.Id, "ImportANFMFromArchive: Es wurden {FileCount} Dateien importiert, mit insgesamt {MsgTotalAnfm} ANFM-Nachrichten und {MsgTotalMbeg} MBEG-Nachrichten in die Datenbank importiert!", fileCount, msgTotalAnfm, msgTotalMbeg);
        }


        /// <summary>
        /// With tenant "T1", the name "abc_T1_msg_0001.txt" loses the greedy prefix "abc_T1_" and
        /// then everything from the last underscore, giving "msg". A name without the tenant is
        /// returned unchanged, as is a remainder with no underscore.
        /// </summary>
        private static string GetOriginalFileName(string fileName, string tenantName)
        {
            string expression = "^.*(?:" + tenantName + ")_";
            Match m = Regex.Match(fileName, expression);
            if (!m.Success)
            {
                return fileName;
            }
            fileName = fileName.Replace(m.Value, string.Empty);
            int index = fileName.LastIndexOf('_');
            if (index == -1)
            {
                return fileName;
            }
            fileName = fileName.Substring(0, index);
            return fileName;
        }

        /// <summary>
        /// If the tMdkAnfmMbeg probe fails, this returns false and the import proceeds. If the
        /// state query fails, the exception is rethrown to Execute, which logs it and skips the
        /// state update.
        /// </summary>
        private async Task<bool> CheckStatusOfAnfmImportArchiv(string tenantName, string processName, MDKMAppDbContext db, Microsoft.Extensions.Logging.ILogger logger, PerformContext? context)
        {
            try
            {
                // The result is discarded; the query only tests that the table can be read.
                _ = await db.tMdkAnfmMbeg.AnyAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Table tMdkAnfmMbeg not exist!");
                return false;
            }
            try
            {
                var anfmArchivState = await db.tMdkProgramState
                .AnyAsync(s => s.PropertieName == processName && s.Description.Contains(string.Format("Tenant {0}", tenantName))).ConfigureAwait(false);
                // NO new ANFM
                // We can debug the import with the forceExecute parameter
                return anfmArchivState && !ForceExecute;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "No need to import ANFM");
                throw;
            }
        }
    }
}
