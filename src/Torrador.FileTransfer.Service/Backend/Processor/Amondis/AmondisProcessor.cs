/*
 * Imports Amondis CSV rows for one tenant into its database and marks each imported file by
 * renaming it. Execute resolves the tenant's connection string and import folder, then calls
 * ProcessFiles, which fills the two instance lists, then ImportToDatabase, which reads them, and
 * finally renames every read file. ProcessFiles must run before ImportToDatabase and the rename
 * loop, because both depend on the lists it fills. The rename gives the file name a trailing "$",
 * and the filter in ProcessFiles uses that to skip files that are already done.
 */
namespace Torrador.FileTransfer.Service.Backend.Processor.Amondis
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using global::Hangfire.Server;
    using MDKM.Common.Helper;
    using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
    using Torrador.FileTransfer.Service.Common.Helper;
    using Torrador.Hangfire.Extensions;
    using MDKM.Database;
    using MDKM.Database.Tables;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.DependencyInjection;
    using MDKM.Common.Config;
    using Torrador.FileTransfer.Service.Configuration;
    using Torrador.FileTransfer.Service.Common.FileModels;
    using Microsoft.Extensions.Logging;
    using Serilog.Context;
    using SoftCircuits.CsvParser;
    using Torrador.FileTransfer.Service.Common.Extensions;

    public class AmondisProcessor : BaseBackgroundProcessor<AmondisProcessor>
    {
        /// <summary>
        /// Holds the parsed rows from every file of the run. Each row's CreationDate is replaced by
        /// its file's creation time.
        /// </summary>
        private IList<AmondisImportFileModel> _importFileModels = new List<AmondisImportFileModel>();
        /// <summary>
        /// Holds only the files that were read to the end. These are the files the rename loop in
        /// Execute marks as imported.
        /// </summary>
        private IList<FileInfo> _readFiles = new List<FileInfo>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AmondisProcessor"/> class.
        /// </summary>
        /// <param name="serviceProvider">serviceProvider.</param>
        /// <param name="workerConfiguration">workerConfiguration.</param>
        /// <param name="configManager">configManager.</param>
        /// <param name="logger">logger.</param>
        public AmondisProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, ILogger<AmondisProcessor> logger)
            : base(serviceProvider, workerConfiguration, configManager, logger)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AmondisProcessor"/> class.
        /// </summary>
        public AmondisProcessor()
        {
        }

        /// <inheritdoc cref="Register(TimeSpan, string, string)"/>
        public static string Register(TimeSpan pollingInterval, string queueName,
            string tenantName)
        {
            // Passes tenantName before queueName, the reverse of this method's parameter order,
            // and an empty last argument.
            return RegisterJob(pollingInterval, tenantName, queueName, "");
        }


        /// <summary>
        /// The main entry point of this job.
        /// </summary>
        /// <param name="context"><see cref="PerformContext"/>.</param>
        /// <param name="tenantName">The MdkM tenant to process.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/>.</param>
        /// <returns>Awaitable <see cref="Task"/>.</returns>
        [SkipWhenPreviousJobIsRunning]
        public override async Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken)
        {
            // The thread name and the pushed log property tag all of this run's output with the
            // tenant name.
            Thread.CurrentThread.Name = $"AmondisProcessor_{tenantName}";
            using (LogContext.PushProperty("Instance", tenantName))
            {
                try
                {
                    //read tenants from mdkm tenant config file
                    ConfigManager.ReadConfigFile();
                    // When the tenant is missing from the config file, the job returns without
                    // logging anything.
                    var mdkmTenantConfig = ConfigManager.GetConnectionsLst().FirstOrDefault(c => c.Name == tenantName);
                    if (mdkmTenantConfig == null)
                    {
                        return;
                    }

                    var mdkmConnectionString = DatabaseConnectionHelper.BuildConnectionString(mdkmTenantConfig);

                    //read tenant config from worker config file
                    var tenant = WorkerConfiguration.GetTenant(tenantName);

                    // A missing Amondis section throws here. The catch below logs it, so nothing
                    // is processed.
                    ArgumentNullException.ThrowIfNull(tenant?.Amondis, "mdkmTenant?.Amondis");

                    // Creating the folder lets the file enumeration in ProcessFiles succeed on a
                    // tenant's first run.
                    if (!Directory.Exists(tenant.Amondis.ImportPath))
                    {
                        Directory.CreateDirectory(tenant.Amondis.ImportPath);
                    }

                    ProcessFiles(tenant.Amondis.ImportPath);
                    // If the import throws, the rename loop is skipped, so the same files are read
                    // again on the next run.
                    await ImportToDatabase(mdkmConnectionString, cancellationToken).ConfigureAwait(false);

                    // mark the files as imported only once their rows are in the database
                    foreach (var fileInfo in _readFiles)
                    {
                        var sOldBareFileName = Path.GetFileNameWithoutExtension(fileInfo.FullName);
                        // For example, "C:\in\data.csv" becomes "C:\in\data$.csv", which matches
                        // the "$" filter in ProcessFiles.
                        var sNewFilePath = Path.Combine(fileInfo.DirectoryName ?? "", $"{sOldBareFileName}${fileInfo.Extension}");
                        // Passing true overwrites any earlier file that already has the "$" name.
                        fileInfo.MoveTo(sNewFilePath, true);
                    }
                }
                catch (Exception e)
                {
                    // Every exception is logged and swallowed, so the job itself does not fail.
                    Logger.LogError(context?.BackgroundJob.Id, e, "An error occurred during AmondisProcessor.Execute()");
                }
            }
        }

        private async Task ImportToDatabase(string connectionString, CancellationToken cancellationToken)
        {
            // Each model opens its own context because Parallel.ForEachAsync runs these calls
            // concurrently.
            async ValueTask ImportModel(AmondisImportFileModel model, CancellationToken cToken)
            {
                await using var context = new MDKMAppDbContext().AsAsyncDisposable(out var db).ConfigureAwait(false);
                
                db.InstanceConnectionString = connectionString;
                // The match on all four fields skips rows that an earlier run already stored.
                // Files read again after a failure therefore add no duplicates.
                var existingImport = 
                    await db.tMdkAmondisImport.FirstOrDefaultAsync(i =>
                        i.CaseIdHospital == model.CaseIdHospital
                        && i.InvoiceNumber == model.InvoiceNumber
                        && i.OutstandingAmount == model.OutstandingAmount
                        && i.CreationDate == model.CreationDate, cToken).ConfigureAwait(false);
                if (existingImport == null)
                {
                    // A null OutstandingAmount is stored as 0.
                    var import = new tMdkAmondisImport
                    {
                        CaseIdHospital = model.CaseIdHospital,
                        InvoiceNumber = model.InvoiceNumber,
                        OutstandingAmount = model.OutstandingAmount ?? 0,
                        CreationDate = model.CreationDate
                    };

                    await db.tMdkAmondisImport.AddAsync(import, cToken).ConfigureAwait(false);

                    await db.SaveChangesAsync(cToken).ConfigureAwait(false);
                }
            }

            // DistinctBy uses the same four fields as the lookup above. This keeps identical rows
            // in this batch from being checked and inserted concurrently.
            await Parallel.ForEachAsync(_importFileModels.DistinctBy(m => (m.CaseIdHospital, m.InvoiceNumber, m.OutstandingAmount, m.CreationDate)), cancellationToken, ImportModel).ConfigureAwait(false);

            // The recalculation runs only after every insert has finished, and it uses a context
            // resolved from the service provider.
            await using var mdkmContext = ServiceProvider.GetRequiredService<MDKMAppDbContext>().AsAsyncDisposable(out var mdkmDb).ConfigureAwait(false);
            {
                mdkmDb.InstanceConnectionString = connectionString;
                // GroupBy with Key yields each distinct CaseIdHospital once. Cases whose rows
                // already existed are recalculated too.
                await FibuHelper.CalculateOutstandingAmountForComplaint(mdkmDb,
                    _importFileModels.GroupBy(m => m.CaseIdHospital).Select(m => m.Key)).ConfigureAwait(false);
            }
        }

        private void ProcessFiles(string importPath)
        {
            // Only top-level *.csv files whose name without extension does not end in "$" are
            // read. They are taken newest first by creation time.
            foreach (var fileInfo in Directory.EnumerateFiles(importPath, "*.csv", SearchOption.TopDirectoryOnly)
                .Select(s => new FileInfo(s))
                .Where(i => !Path.GetFileNameWithoutExtension(i.Name).EndsWith("$", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.CreationTime))
            {

                using (FileStream fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
                {

                    // Columns are separated by semicolons, and blank lines are skipped.
                    CsvSettings settings = new()
                    {
                        ColumnDelimiter = ';',
                        EmptyLineBehavior = EmptyLineBehavior.Ignore
                    };

                    using (SoftCircuits.CsvParser.CsvReader<AmondisImportFileModel> reader = new(fileStream, true, settings))
                    {
                        reader.ReadHeaders(true);

                        while (reader.Read(out var model))
                        {
                            // Rows that the reader returns as null are skipped, while the
                            // remaining rows of the file are still read.
                            if (model == null)
                                continue;

                            // The file's creation time replaces any date from the file. This value
                            // is part of the duplicate key used in ImportToDatabase.
                            model.CreationDate = fileInfo.CreationTime;
                            _importFileModels.Add(model);
                        }
                    }
                }

                // A file is added only after all of its rows are read. An exception while reading
                // ends the run before this line.
                _readFiles.Add(fileInfo);
            }
        }
    }
}
