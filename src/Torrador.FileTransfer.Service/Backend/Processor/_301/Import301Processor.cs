/*
 * Runs a per-tenant background job that imports §301 EDIFACT files from a KH source folder and a
 * KK source folder into the database. Execute loads the tenant settings into instance properties,
 * opens a database context, checks the folders and the import executable, and then has
 * ImportAndLog walk every file that GetFiles finds and no import log marks as handled. For each
 * file, ImportFile copies it into the target folder under a name derived from its checksum and
 * runs the external executable on the copy. It then stores the ANFM and MBEG messages, runs the
 * executable again, marks the log row done and moves the copy to an archive folder. The log rows
 * in tMdkImportServiceLog, matched by file name and MD5, decide what is skipped in the next run.
 */
using EdiFabric.Core.Model.Edi.Edifact;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using Torrador.FileTransfer.Service.Backend.Processor._301.Extensions;
using Torrador.FileTransfer.Service.Backend.Processor._301.Helper;
using Torrador.FileTransfer.Service.Common.Extensions;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Extensions.Pollyfills;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Common.Security.Encryption;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;
using System.Text.RegularExpressions;
using static Torrador.FileTransfer.Service.Backend.Processor._301.Helper.ImportServiceHelper;

namespace Torrador.FileTransfer.Service.Backend.Processor._301
{
    /// <summary>
    /// All state lives in instance properties that Execute fills for one tenant per run, so
    /// LoadConfiguration must succeed before CheckSetting, ImportAndLog or ImportFile can use paths
    /// or credentials.
    /// </summary>
    public class Import301Processor : BaseBackgroundProcessor<Import301Processor>
    {
        /// <summary>
        /// Tags each file with the source folder it came from; KkFile routes the file to the "[KK]"
        /// target folder and the "§301-KK" log category, KhFile to the plain target folder and
        /// "§301-KH".
        /// </summary>
        public enum SourceFileType
        {
            KkFile = 0,
            KhFile = 1
        }

        public static bool Activated { get; set; } = true;

        /// <summary>
        /// A deferred query, not a list: each enumeration runs again against the current Db. It
        /// stays null until Execute sets it, and FindDocumentLog then treats every file as new.
        /// </summary>
        private IQueryable<tMdkImportServiceLog>? _importLogs;

        /// <summary>
        /// Created per run in Execute and disposed when Execute returns; any method using it must
        /// be called inside that run.
        /// </summary>
        private MDKMAppDbContext Db { get; set; } = null!;

        protected bool UseNetworkDrive { get; set; }

        protected string TargetPath { get; set; } = string.Empty;
        private string SourceKhPath { get; set; } = string.Empty;
        private string SourceKkPath { get; set; } = string.Empty;
        private string ConnectionName { get; set; } = string.Empty;
        private string ImportExePath { get; set; } = string.Empty;

        /// <summary>
        /// When true, "/log" is added to the executable's arguments and the masked argument string
        /// is written at trace level.
        /// </summary>
        private bool JobDeepLogging { get; set; } = true;

        private string DbServer { get; set; } = string.Empty;
        private string DbDatabase { get; set; } = string.Empty;
        private string DbUserName { get; set; } = string.Empty;
        /// <summary>
        /// Holds the password exactly as read from the connection settings; it is decrypted only
        /// while BuildArgString4Exe builds the argument string.
        /// </summary>
        private string DbPwd { get; set; } = string.Empty;

        protected string NetworkUserName { get; set; } = string.Empty;
        /// <summary>
        /// Holds the already decrypted value, set by LoadConfiguration only when the source paths
        /// are not both local.
        /// </summary>
        protected string NetworkPassword { get; set; } = string.Empty;

        /// <summary>
        /// Stays unset when the parameterless constructor is used; ImportAnfmOrMbegMessage then
        /// throws before parsing anything.
        /// </summary>
        protected MessageHelper301 MessageHelper301 { get; private set; }

        public Import301Processor(
            IServiceProvider serviceProvider
            , Configuration.WorkerConfiguration workerConfiguration
            , ConfigManager configManager
            , MessageHelper301 messageHelper301
            , ILogger<Import301Processor> logger)
            : base(serviceProvider, workerConfiguration, configManager, logger)
        {
            MessageHelper301 = messageHelper301;
        }

        public Import301Processor()
        {
            // dummy constructor because of DI
        }

        [SkipWhenPreviousJobIsRunning]
        public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
        {
            // LoadConfiguration logs its own failures, except an unknown tenant, which returns
            // false without a message; either way the job ends here without touching the database.
            if (!LoadConfiguration(tenantName, Logger, context))
            {
                return;
            }

            // The connection string comes from the tenant's connection entry, so every query and
            // save in this run targets that tenant's database.
            Db = new MDKMAppDbContext { InstanceConnectionString = DatabaseConnectionHelper.BuildConnectionString(ConfigManager.GetConnection(tenantName)) };
            // Disposes the context when Execute returns, which also ends the usefulness of
            // _importLogs, since that query is bound to this context.
            await using var dbDisposable = Db.ConfigureAwait(false);
            // The prefix covers both categories written by this class, "§301-KH" and "§301-KK", so
            // KH and KK log rows are searched together.
            _importLogs = Db.TMdkImportServiceLog.Where(l => l.Category!.StartsWith("§301"));
            // Files are imported only when CheckSetting returns true; otherwise the run finishes
            // normally after the logged error.
            await (CheckSetting(context) ? ImportAndLog(tenantName, Db, Logger, context, cancellationToken) : Task.CompletedTask).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates the KH source folder and the target folder when they are missing; the KK source
        /// folder is not checked here. Returns false when the import executable is missing or a
        /// folder cannot be created, logging the exception instead of rethrowing it.
        /// </summary>
        private bool CheckSetting(PerformContext context)
        {
            try
            {
                Logger.LogDebug(
                    context?.BackgroundJob.Id
                    , "Check settings...");

                if (!Directory.Exists(SourceKhPath))
                {
                    Logger.LogWarning(
                        context?.BackgroundJob.Id
                        , "SourceKhPath: {SourceKhPath} not found"
                        , SourceKhPath);

                    Directory.CreateDirectory(SourceKhPath);
                }
                if (!Directory.Exists(TargetPath))
                {
                    Logger.LogWarning(
                        context?.BackgroundJob.Id
                        , "TargetPath: {TargetPath} not found"
                        , TargetPath);

                    Directory.CreateDirectory(TargetPath);
                }
                if (!File.Exists(ImportExePath))
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id
                        , "Import301Processor: \"{ImportExePath}\" not found!", ImportExePath);

                    // Thrown only to reach the catch below, which logs it a second time and turns
                    // it into a false result.
                    throw new Exception($"Import301Processor: \"{ImportExePath}\" kann nicht gefunden!");
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    context?.BackgroundJob.Id
                    , ex
                    , $"An error occurred during {nameof(Import301Processor)}::{nameof(CheckSetting)}");
                return false;
            }
        }

        /// <summary>
        /// Imports all KH files first, then all KK files, saving the context after each file so
        /// that file's log row is committed before the next one starts. Any exception that escapes
        /// ImportFile ends the loop and is logged here, not rethrown to the job runner.
        /// </summary>
        private async Task ImportAndLog(
            string tenantName
            , MDKMAppDbContext db
            , ILogger logger
            , PerformContext? context
            , CancellationToken cancellationToken)
        {
            try
            {
                int countFilesKh = 0;
                int countFilesKk = 0;

                // Guards against a call before Execute has set the log query.
                Torrador.MDKM.Common.Extensions.Pollyfills.ArgumentNullException.ThrowIfNull(_importLogs, nameof(_importLogs));

                logger.LogDebug(
                    context?.BackgroundJob.Id
                    , "Loading filtered import logs...");

                // Loads the §301 log rows once per run so FilterFiles can check candidates in
                // memory instead of querying per file.
                var filteredImportLogs = await _importLogs.ToListAsync(cancellationToken).ConfigureAwait(false);

                // Keeps a file unless some log row has the same name, the same MD5 and a status at
                // or above Running. A row for the same name with a different checksum, meaning
                // changed content, does not exclude the file. Computing the MD5 reads each
                // candidate file in full.
                bool FilterFiles(FileInfo info)
                {
                    var md5 = ImportServiceHelper.GetMd5OfFileContent(info.FullName);

                    return !filteredImportLogs.Any(d => d.Filename == info.Name && d.Status >= (int)ImportServiceHelper.ProcessStatus.Running && d.Checksum == md5);
                }

                logger.LogDebug(
                    context?.BackgroundJob.Id
                    , "Loading file list...");

                // GetFiles is an iterator, so the folder scan, the config lookup and the filtering
                // only happen when the foreach below starts enumerating.
                var filesKh = GetFiles(
                    SourceKhPath
                    , tenantName
                    , SourceFileType.KhFile
                    , logger
                    , context
                    , cancellationToken
                    , FilterFiles);

                var filesKk = GetFiles(
                    SourceKkPath
                    , tenantName
                    , SourceFileType.KkFile
                    , logger
                    , context
                    , cancellationToken
                    , FilterFiles);

                // Concat keeps the order: every KH file, oldest creation time first, is handled
                // before the first KK file.
                foreach (var (file, sourceFileType) in filesKh.Concat(filesKk))
                {
                    try
                    {
                        // Stops between files; files finished earlier in this run have already
                        // been saved at the end of their iteration.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        logger.LogDebug(
                            context?.BackgroundJob.Id
                            , "Start import file '{File}'"
                            , file);

                        // ImportFile catches its own errors outside NUnit, so one bad file
                        // normally just leaves its log row unfinished and the loop moves on.
                        await ImportFile(
                            db
                            , file
                            , sourceFileType == SourceFileType.KkFile
                            , logger
                            , context
                            , cancellationToken)
                            .ConfigureAwait(false);

                        // The counters only feed the debug messages below.
                        if (sourceFileType == SourceFileType.KhFile)
                        {
                            Interlocked.Increment(ref countFilesKh);

                            logger.LogDebug(
                                context?.BackgroundJob.Id
                                , "Import KH ({CountKh})"
                                , countFilesKh);
                        }
                        else
                        {
                            Interlocked.Increment(ref countFilesKk);

                            logger.LogDebug(
                                context?.BackgroundJob.Id
                                , "Import KK ({CountKk})"
                                , countFilesKk);
                        }

                        // Commits the log row that FindDocumentLog added or FinishDocumentLog
                        // updated for this file, even if ImportFile caught an error, because that
                        // method does not rethrow outside NUnit.
                        await db
                            .SaveChangesAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logger.LogCritical(
                            context?.BackgroundJob.Id
                            , ex
                            , "An error occurred during consume imported file!");
                        // Rethrowing ends the whole loop; the outer catch then logs and swallows
                        // it.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(
                    context?.BackgroundJob.Id
                    , ex
                    , $"An error occurred during {nameof(Import301Processor)}::{nameof(ImportAndLog)}()");
            }
        }

        /// <summary>
        /// Lists the files of one folder, including subfolders, that match the tenant's include
        /// pattern (default "*"), avoid the exclude pattern, have a last write time inside the
        /// configured window and pass the optional filter. They come back as full paths in
        /// creation-time order, each paired with the given type.
        /// </summary>
        protected IEnumerable<(string, SourceFileType)> GetFiles(
            string folder
            , string tenantName
            , SourceFileType sourceFileType
            , ILogger logger
            , PerformContext? context
            , CancellationToken cancellationToken
            , Func<FileInfo, bool>? filterFiles = null)
        {
            // GetConfig throws when the tenant has no global config; because this is an iterator,
            // that happens at the first enumeration and is caught by ImportAndLog's outer catch.
            var serviceConfig = GetConfig(tenantName);

            var pattern = string.IsNullOrEmpty(serviceConfig?.IncludePattern) ? "*" : serviceConfig.IncludePattern.Trim();
            // Asterisks are stripped so the rest can be matched as text. For example "*.bak"
            // becomes ".bak", which the next filter matches against the end of a name and the
            // final loop against any position in it.
            string? excludePattern = string.IsNullOrEmpty(serviceConfig?.ExcludePattern) ? null : serviceConfig.ExcludePattern.Replace("*", "").Trim();

            var di = new DirectoryInfo(folder);

            logger.LogDebug(
                context?.BackgroundJob.Id
                , "Loading files from '{Folder}' with pattern '{Pattern}' and exclude pattern '{ExcludePattern}'..."
                , folder
                , pattern
                , excludePattern ?? "<none>");

            // Without a service config, a fixed wide window is used, so practically every file
            // passes the date check.
            var start = serviceConfig?.StartDate.Value ?? new DateTime(2000, 1, 1);
            var end = serviceConfig?.EndDate.Value ?? new DateTime(2099, 12, 31);

            logger.LogDebug(
                context?.BackgroundJob.Id
                , "Start date: {StartDate}, End date: {EndDate}"
                , start
                , end);

            IList<FileInfo> matchingFiles = di
                .EnumerateFiles(pattern.Trim(), SearchOption.AllDirectories)
                .Where(f => excludePattern is null || !f.Name.EndsWith(excludePattern, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Both branches apply the same date window and the same creation-time order; only the
            // first also asks the filter, which in ImportAndLog means computing the MD5 and
            // checking the import logs.
            if (filterFiles != null)
            {
                matchingFiles = matchingFiles
                    .Where(file => file.LastWriteTime >= start && file.LastWriteTime <= end && filterFiles(file))
                    .OrderBy(file => file.CreationTime)
                    .Distinct()
                    .ToList();
            }
            else
            {
                matchingFiles = matchingFiles
                    .Where(file => file.LastWriteTime >= start && file.LastWriteTime <= end)
                    .OrderBy(file => file.CreationTime)
                    .Distinct()
                    .ToList();
            }

            logger.LogDebug(
                context?.BackgroundJob.Id
                , "Found {Count} files"
                , matchingFiles.Count);

            // The full list is built for the trace log only, so it is visible only when trace
            // logging is on.
            var fileNames = string.Join(Environment.NewLine, matchingFiles.Select(f => f.FullName));

            logger.LogTrace(
                context?.BackgroundJob.Id
                , "{FileNames}"
                , fileNames);

            // TakeWhile stops yielding as soon as cancellation is requested. The Where drops names
            // that contain the exclude text anywhere, which is wider than the EndsWith check
            // above.
            foreach (var file in matchingFiles.ToList().TakeWhile(file => !cancellationToken.IsCancellationRequested)
                         .Where(file => string.IsNullOrWhiteSpace(excludePattern) || !file.Name.Contains(excludePattern, StringComparison.OrdinalIgnoreCase)))
            {
                yield return (file.FullName, sourceFileType);
            }
        }

        /// <summary>
        /// Orders files by a text key built from the first UNB header in each file plus its last
        /// write time. Errors while building a key are logged, and the affected file is not lost,
        /// because the inner function falls back to an empty key.
        /// </summary>
        protected IEnumerable<(FileInfo FileInfo, string EarliestMessageTime)> SortFilesWithUnb(
            IEnumerable<FileInfo> fileInfos
            , PerformContext? context)
        {
            IList<(FileInfo FileInfo, string EarliestMessageTime)> earliestMessageFileDtos = new List<(FileInfo FileInfo, string EarliestMessageTime)>();

            foreach (var fileInfo in fileInfos)
            {
                try
                {
                    var earliestMessageTime = GetEarliestMessageTime(fileInfo);
                    earliestMessageFileDtos.Add((fileInfo, earliestMessageTime));
                }
                catch (Exception ex)
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id
                        , ex
                        , "No UNB found in file '{FileInfoFullName}"
                        , fileInfo.FullName);
                }
            }

            // Sorting is by string, so "YYMMDDHHMM" keys order by the date and time in the header;
            // a file without a matching header has a key that starts directly with "-".
            earliestMessageFileDtos = earliestMessageFileDtos.OrderBy(f => f.EarliestMessageTime).ToList();

            return earliestMessageFileDtos;

            // Despite the name, it uses the first regex match in the file, not the smallest of
            // several. A header ending in date digits YYMMDD and time digits HHMM gives the key
            // "YYMMDDHHMM-yyyyMMdd-HHmmss", with the file's last write time after the dash.
            string GetEarliestMessageTime(FileInfo file)
            {
                try
                {
                    var allContent = File.ReadAllText(file.FullName);
                    // Matches a UNB segment with syntax UNOC and a single digit version, two
                    // nine-digit identifiers, then captures the six-digit date and the four-digit
                    // time that follows the colon.
                    Match match = new Regex("UNB\\+UNOC\\:\\d\\+\\d{9}\\+\\d{9}\\+(?<CreationDate>\\d{6}):(?<CreationTime>\\d{4})").Match(allContent);

                    var earliestMessageTime = "";

                    if (match.Success && match.Groups["CreationDate"] != null)
                    {
                        var creationDate = match.Groups["CreationDate"].Value;
                        var creationTime = match.Groups["CreationTime"].Value;

                        earliestMessageTime = creationDate + creationTime;

                    }

                    // Appending the last write time sets apart files with the same header time and
                    // still gives files without a header a sortable key.
                    earliestMessageTime = $"{earliestMessageTime}-{file.LastWriteTime:yyyyMMdd-HHmmss}";

                    return earliestMessageTime;
                }
                catch (Exception ex)
                {
                    Logger.LogError(
                        context?.BackgroundJob.Id
                        , ex
                        , $"{nameof(Import301Processor)}::{nameof(SortFilesWithUnb)}: An error occurred during GetEarliestMessageTime1({{FileFullName}})", file.FullName);
                    // An empty key sorts such a file among the first in the ordered result.
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Order matters here: register the log row, copy, first executable run, ANFM and MBEG
        /// import, second executable run, finish the log row, archive. The source file is only
        /// copied, never moved, so the log row is what stops it from being imported again.
        /// </summary>
        protected async Task ImportFile(MDKMAppDbContext db, string file, bool isKk, ILogger logger, PerformContext? context, CancellationToken cancellationToken)
        {
            var fileInfo = new FileInfo(file);

            // Returns whether the file counts as handled and the name to use for the copy; a newly
            // added log row is not saved yet.
            var (result, newFileName) = await FindDocumentLog(db, fileInfo, isKk, cancellationToken).ConfigureAwait(false);

            // True only for an existing log row with the same name and MD5 whose status is at or
            // above Running.
            if (result)
            {
                logger.LogDebug(
                    context?.BackgroundJob.Id
                    , "Skip import file '{File}' because it is already handled"
                    , file);
                return;
            }

            try
            {
                // If it is KK file then save it in a different folder
                var directory = isKk ? Path.Combine(TargetPath, "[KK]") : TargetPath;
                // Layout: KH copies go into TargetPath with archive "[Archiv]"; KK copies go into
                // TargetPath\[KK] with archive "[ArchivKK]".
                CreateDirectoryIfNotExists(directory);

                var archivDirectory = Path.Combine(directory, isKk ? "[ArchivKK]" : "[Archiv]");
                CreateDirectoryIfNotExists(archivDirectory);

                var fullPath = Path.Combine(directory, newFileName);

                logger.LogDebug(
                    context?.BackgroundJob.Id
                    , "Copy file '{File}' to '{NewPath}'"
                    , file
                    , fullPath);

                // Overwrite is allowed, so a retry of a file whose log row still carries the same
                // FilenameAfter replaces the earlier copy.
                File.Copy(file, fullPath, true);

                // If the executable path is missing, this only logs, and the method continues with
                // the message import on the copied file.
                await ImportData2Db(fullPath, logger, context).ConfigureAwait(false);

                // After the import the file may have been renamed, so look it up again by its name.
                var fileInfoAfterImport = Directory
                    .GetFiles(directory, $"*{newFileName}").FirstOrDefault() ?? string.Empty;

                // The "*" wildcard picks the first file whose name ends with the derived name,
                // which still finds the copy if the executable has added a prefix. If nothing
                // matches, the empty string is passed on. ANFM is accepted by the generic method,
                // so it derives from MBEG.
                var anfmCount = await ImportAnfmOrMbegMessage<EdiFact.Templates.MD_Message.ANFM>(
                        db
                        , fileInfoAfterImport
                        , logger
                        , context
                        , cancellationToken)
                    .ConfigureAwait(false);

                // The MBEG pass runs even if the ANFM pass returned -1; both results are checked
                // together below.
                var mbegCount = await ImportAnfmOrMbegMessage<EdiFact.Templates.MD_Message.MBEG>(
                        db
                        , fileInfoAfterImport
                        , logger
                        , context
                        , cancellationToken)
                    .ConfigureAwait(false);

                // Either pass returning -1 means an exception was caught while parsing or saving.
                // Throwing here skips the second executable run, the log update and the archive
                // move, so the log row keeps the status it had.
                if (anfmCount < 0 || mbegCount < 0)
                {
                    throw new InvalidOperationException($"The ANFM and MBEG messages of '{fileInfoAfterImport}' could not be imported.");
                }

                // After the ANFM and MBEG messages import the data to db again.
                await ImportData2Db(fileInfoAfterImport, logger, context).ConfigureAwait(false);

                // fileInfoAfterImport may change after import the data.
                fileInfoAfterImport = Directory
                                           .GetFiles(directory, $"*{newFileName}").FirstOrDefault() ??
                                       string.Empty;

                // The log row is looked up by the source file's name and MD5. It can be found in
                // the database because the SaveChangesAsync inside ImportAnfmOrMbegMessage has
                // already written the row that FindDocumentLog added.
                await FinishDocumentLog(db, fileInfo, Path.GetFileName(fileInfoAfterImport), isKk, logger, context, cancellationToken)
                    .ConfigureAwait(false);

                // Move file to the sub folder archiv/archivKK after import
                // Maybe move occurs before the data is saved completed so wait a second here.
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);

                // The archive copy keeps the post-import name, which includes any prefix the
                // executable added.
                var targetPath = Path.Combine(archivDirectory, Path.GetFileName(fileInfoAfterImport));

                // Overwrites an existing archive file of the same name.
                File.Move(fileInfoAfterImport, targetPath, true);
            }
            catch (Exception ex)
            {
                logger.LogError(
                    context?.BackgroundJob.Id
                    , ex
                    , $"An error occurred during {nameof(Import301Processor)}::{nameof(ImportFile)}");

                // for unit test
                if (UnitTestDetector.IsRunningFromNUnit)
                {
                    // Outside NUnit the error is only logged, and ImportAndLog goes on to save and
                    // continue with the next file.
                    throw;
                }
            }
        }

        private static void CreateDirectoryIfNotExists(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Appended to the configured or default executable folder in LoadConfiguration.
        /// </summary>
        private static string ImportExe { get; } = "IMPORT301.EXE";

        public static string StateDescription { get; } = "letzter §301 Import am:";

        public static string StateName { get; } = "last301ImportDate";

        /// <summary>
        /// The arguments reach RegisterJob as interval, tenant and then queue.
        /// </summary>
        public static string Register(TimeSpan pollingInterval, string queueName, string tenantName)
        {
            return RegisterJob(pollingInterval, tenantName, queueName);
        }

        /// <summary>
        /// Returns (handled, target name). An existing row with the same name and MD5 is reused
        /// with its stored FilenameAfter even when it is not handled, so retries keep one copy
        /// name. Otherwise a new AwaitsImport row is added to the context without saving, and the
        /// name is built as "&lt;ConnectionName&gt;_&lt;filename&gt;_&lt;md5&gt;", for example
        /// "T1_a.edi_&lt;md5&gt;" for tenant connection "T1".
        /// </summary>
        private async Task<(bool, string)> FindDocumentLog(MDKMAppDbContext db, FileSystemInfo fileInfo, bool isKk, CancellationToken cancellationToken)
        {
            // Check if document is already imported
            var filename = fileInfo.Name;
            var md5 = ImportServiceHelper.GetMd5OfFileContent(fileInfo.FullName);

            // Matches across both §301 categories; a KH and a KK file with the same name and
            // content share one row.
            var documentLog = _importLogs != null ?
                await _importLogs
                    .FirstOrDefaultAsync(d => d.Filename == filename && d.Checksum == md5, cancellationToken)
                    .ConfigureAwait(false)
                : null;

            if (documentLog != null)
            {
                // Statuses at or above Running count as already handled, the same rule FilterFiles
                // uses.
                return (documentLog.Status >= (int)ImportServiceHelper.ProcessStatus.Running, documentLog.FilenameAfter);
            }

            var filenameAfter = $"{ConnectionName}_{filename}_{md5}";

            documentLog = new tMdkImportServiceLog
            {
                Filename = filename,
                ImportDate = DateTime.Now,
                FilenameAfter = filenameAfter,
                Lastmodified = fileInfo.LastWriteTime,
                Category = isKk ? "§301-KK" : "§301-KH",
                Status = (int)ImportServiceHelper.ProcessStatus.AwaitsImport,
                Checksum = md5
            };

            db.TMdkImportServiceLog.Add(documentLog);

            return (false, filenameAfter);
        }

        /// <summary>
        /// Marks the row for the source file as done and stores the post-import name; the change is
        /// saved later by ImportAndLog. If no row matches, it adds an Error row with an empty
        /// Filename, which no later name lookup will match.
        /// </summary>
        private static async Task FinishDocumentLog(MDKMAppDbContext db, FileSystemInfo fileInfo, string fileNameAfterImported, bool isKk, ILogger logger, PerformContext? context, CancellationToken cancellationToken)
        {
            // The MD5 is recomputed from the source file, so the row is found only if the source
            // content is the same as when FindDocumentLog hashed it.
            var md5 = ImportServiceHelper.GetMd5OfFileContent(fileInfo.FullName);

            Torrador.MDKM.Common.Extensions.Pollyfills.ArgumentNullException.ThrowIfNull(db.TMdkImportServiceLog, nameof(db.TMdkImportServiceLog));

            var documentLog = await db.TMdkImportServiceLog
                .FirstOrDefaultAsync(d => d.Filename == fileInfo.Name && d.Checksum == md5, cancellationToken)
                .ConfigureAwait(false);

            if (documentLog == null)
            {
                logger.LogWarning(
                    context?.BackgroundJob.Id
                    , "Can not found log info for file '{FileName}'"
                    , fileInfo.Name);

                var docLog = new tMdkImportServiceLog
                {
                    Filename = "",
                    ImportDate = DateTime.Now,
                    FilenameAfter = fileNameAfterImported,
                    Lastmodified = fileInfo.LastWriteTime,
                    Category = isKk ? "§301-KK" : "§301-KH",
                    Status = (int)ImportServiceHelper.ProcessStatus.Error,
                    Checksum = md5
                };

                db.TMdkImportServiceLog.Add(docLog);

                return;
            }

            // The entity is tracked by the context, so setting these properties is enough for the
            // next SaveChangesAsync.
            documentLog.FilenameAfter = fileNameAfterImported;
            documentLog.ImportDate = DateTime.Now;
            documentLog.Status = (int)ImportServiceHelper.ProcessStatus.Done;
        }

        /// <summary>
        /// Runs the external import executable on one file; a missing executable is logged and
        /// skipped rather than treated as a failure, so callers carry on.
        /// </summary>
        private async Task ImportData2Db(string filepath, ILogger logger, PerformContext? context)
        {
            if (!File.Exists(ImportExePath))
            {
                logger.LogError(
                    context?.BackgroundJob.Id
                , "Fehler: Pfad zur {ImportExe} nicht gefunden!\nImport kann nicht durchgeführt werden", ImportExe);

                return;
            }

            var arguments = BuildArgString4Exe(filepath, logger, context);

            await StartImportExe(ImportExePath, arguments, logger, context).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the command line for the executable, for example "/AUTO  /log /MDKMDBServer: S
        /// /MDKMDBName: D /MDKMuser: U /MDKMFilePath: P /MDKMpwd: &lt;pwd&gt; /MDKMandant: T". Note
        /// the double space after "/AUTO", which stays as it is.
        /// </summary>
        private string BuildArgString4Exe(string fullPath, ILogger logger, PerformContext? context)
        {
            try
            {
                var sLogFileConsoleOut = JobDeepLogging ? "/log" : string.Empty;
                // An empty or whitespace-only stored password gives an empty argument value
                // without calling the decryption.
                var dbPwd = DbPwd.Trim().Length > 0 ? SimpleAes.Decrypt(DbPwd.Trim()) : "";

                var strParamIMPORT301 = $@"/AUTO  {sLogFileConsoleOut} /MDKMDBServer: {DbServer.Trim()}";
                strParamIMPORT301 += $@" /MDKMDBName: {DbDatabase.Trim()}";
                strParamIMPORT301 += $@" /MDKMuser: {DbUserName.Trim()}";
                strParamIMPORT301 += $@" /MDKMFilePath: {fullPath.Trim()}";
                strParamIMPORT301 += $@" /MDKMpwd: {dbPwd}";
                strParamIMPORT301 += $@" /MDKMandant: {ConnectionName}";

                // The masked copy exists only for logging. With an empty password, asterisks are
                // inserted after the switch; otherwise every occurrence of the password text in
                // the string is replaced, including any inside a path.
                var safeParam = string.IsNullOrEmpty(dbPwd)
                    ? strParamIMPORT301.Replace("/MDKMpwd:", "/MDKMpwd: ************")
                    : strParamIMPORT301.Replace(dbPwd, "************");

                // Without deep logging, nothing is traced and the unmasked string is returned the
                // same way.
                if (!JobDeepLogging)
                {
                    return strParamIMPORT301;
                }

                logger.LogTrace(
                    context?.BackgroundJob.Id
                    , "Start Import §301: {ImportExePath}"
                    , ImportExePath);

                logger.LogTrace(
                    context?.BackgroundJob.Id
                    , "Parameter: {Parameters}"
                    , safeParam);

                return strParamIMPORT301;
            }
            catch (Exception ex)
            {
                logger.LogError(
                    context?.BackgroundJob.Id
                    , ex
                    , $"An error occurred in {nameof(Import301Processor)}::{nameof(BuildArgString4Exe)}()");

                // A decryption failure is logged here and still ends the file's import in
                // ImportFile's catch.
                throw;
            }
        }

        /// <summary>
        /// Returns the tenant's §301 section; a missing tenant config throws, but a missing section
        /// comes back as null, which GetFiles handles with ?. and LoadConfiguration turns into an
        /// exception.
        /// </summary>
        private Configuration.Import301Config GetConfig(string tenantName)
        {
            var globalConfig = WorkerConfiguration.GetGlobalTenantConfig(tenantName, Logger, null);

            return globalConfig is null
                ? throw new Exception($"Can not found configuration for Tenant '{tenantName}'.")
                : globalConfig.ImportService301;
        }

        /// <summary>
        /// Rereads the config file on every run, then copies the tenant's paths, executable
        /// location and database credentials into properties. Returns false, logging the reason,
        /// when the target folder is empty or anything throws; an unknown tenant also returns
        /// false, but without a log entry.
        /// </summary>
        protected bool LoadConfiguration(string tenantName, ILogger logger, PerformContext? context)
        {
            try
            {
                ConfigManager.ReadConfigFile();

                var cnf = ConfigManager.GetConnectionsLst().FirstOrDefault(c => c.Name == tenantName);

                if (cnf == null)
                {
                    return false;
                }

                try
                {
                    var cnfProcessor = GetConfig(tenantName) ?? throw new ArgumentNullException();

                    TargetPath = cnfProcessor.Target;
                    SourceKhPath = cnfProcessor.SourceKH;
                    SourceKkPath = cnfProcessor.SourceKK;

                    // PathExe names a folder, not the executable; with no value the folder
                    // defaults to "Import301" under the application path, and the next line
                    // appends IMPORT301.EXE.
                    ImportExePath = string.IsNullOrEmpty(cnfProcessor.PathExe) ?
                            Path.Combine(WorkerConfiguration.MDKMAppPath, "Import301")
                            : cnfProcessor.PathExe;

                    ImportExePath = Path.Combine(ImportExePath, ImportExe);

                    ConnectionName = cnf.Name;

                    if (string.IsNullOrEmpty(TargetPath))
                    {
                        logger.LogError(
                            context?.BackgroundJob.Id
                            , "Target Folder is not defined!");
                        return false;
                    }

                    // Both source paths must be confirmed local; a null result from CheckLocalPath
                    // counts as not local.
                    var isLocalPath = CheckLocalPath(SourceKhPath) == true && CheckLocalPath(SourceKkPath) == true;

                    logger.LogDebug(
                        context?.BackgroundJob.Id
                        , "IsLocalPath: {IsLocalPath}"
                        , isLocalPath);

                    if (!isLocalPath)
                    {
                        // Credentials are only read for non-local sources. A failing password
                        // decryption throws into the catch below and makes the whole configuration
                        // load return false.
                        UseNetworkDrive = !string.IsNullOrEmpty(cnfProcessor.NetworkUser.Username)
                                          && !string.IsNullOrEmpty(cnfProcessor.NetworkUser.Password);
                        NetworkUserName = cnfProcessor.NetworkUser.Username;
                        NetworkPassword = SimpleAes.Decrypt(cnfProcessor.NetworkUser.Password);
                    }

                    DbServer = cnf.Server;
                    DbDatabase = cnf.Database;
                    DbUserName = cnf.User;
                    // Stored still encrypted; see BuildArgString4Exe.
                    DbPwd = cnf.Password;

                    return true;
                }
                catch (Exception e)
                {
                    logger.LogError(
                        context?.BackgroundJob.Id
                        , e
                        , $"An error occurred during {nameof(Import301Processor)}::{nameof(LoadConfiguration)}");

                    return false;
                }
            }
            catch (Exception e)
            {
                logger.LogError(
                    context?.BackgroundJob.Id
                    , e
                    , "{Type} LoadConfiguration: {Message}", GetType(), e.Message);

                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the path cannot be classified, which
        /// LoadConfiguration treats the same as a network path.
        /// </summary>
        private static bool? CheckLocalPath(string path)
        {
            try
            {
                return FileHelper.IsLocalPath(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses every message of type TType from the file, adds the ones not yet in tMdkAnfmMbeg
        /// and saves once at the end. Returns the number of converted messages, including
        /// duplicates, or -1 if parsing, a lookup or the save throws.
        /// </summary>
        public async Task<int> ImportAnfmOrMbegMessage<TType>(
            MDKMAppDbContext db
            , string file
            , ILogger logger
            , PerformContext? context
            , CancellationToken cancellationToken) where TType : EdiFact.Templates.MD_Message.MBEG
        {
            System.ArgumentNullException.ThrowIfNull(MessageHelper301, nameof(MessageHelper301));

            // The UNB parse is outside the try block, so an exception here reaches ImportFile's
            // catch directly instead of becoming -1.
            var unbList = await MessageHelper301
                .ParseMessage<UNB>(file, logger)
                .ConfigureAwait(false);
            // Every message in the file gets the creation time of the first UNB header, or the
            // current time when none is available.
            var messageTime = unbList.FirstOrDefault().GetMessageTime() ?? DateTime.Now;

            var counter = 0;

            try
            {
                await foreach (var message in MessageHelper301.ParseMessageAsync<TType>(file, logger)
                                   .WithCancellation(cancellationToken)
                                   .ConfigureAwait(false))
                {
                    var dbTable = await message.Convert2TMdkAnfmMbeg(db, cancellationToken)
                        .ConfigureAwait(false);

                    if (dbTable == null)
                    {
                        // A message that cannot be converted is skipped and not counted.
                        continue;
                    }

                    System.ArgumentNullException.ThrowIfNull(db.tMdkAnfmMbeg);

                    // A message counts as already stored when creation time, case number, reason
                    // text and message type all match an existing row.
                    var oldDbTable = await db.tMdkAnfmMbeg
                            .FirstOrDefaultAsync(
                                m => m.ErstellDat == messageTime
                                     && m.FallNr == dbTable.FallNr && m.Begruedung == dbTable.Begruedung
                                     && m.NachrTyp == dbTable.NachrTyp
                                , cancellationToken)
                            .ConfigureAwait(false);

                    if (oldDbTable != null)
                    {
                        logger.LogWarning(
                            context?.BackgroundJob.Id
                            , "{OldMsgNachrTyp} Message from {File} is already imported in {OldMsgAttachedDat}"
                            , oldDbTable.NachrTyp
                            , file
                            , oldDbTable.AttachedDat);
                    }
                    else
                    {
                        dbTable.ErstellDat = messageTime;
                        dbTable.AttachedDat = DateTime.Now;
                        db.tMdkAnfmMbeg.Add(dbTable);
                    }

                    // The counter includes messages skipped as duplicates, so a file whose
                    // messages are all stored already still returns a positive count.
                    counter++;
                }

                // This save also writes any other pending changes in the shared context, such as
                // the log row added by FindDocumentLog.
                await db
                    .SaveChangesAsync(cancellationToken)
                    .ConfigureAwait(false);

                return counter;
            }
            catch (Exception ex)
            {
                logger.LogError(
                    context?.BackgroundJob.Id
                    , ex
                    , $"An error occured during {nameof(Import301Processor)}::ImportANFMMessage()");

                // -1 is the failure signal that ImportFile checks after both passes.
                return -1;
            }
        }
    }
}
