/*
 * Carries out the dataflow's database work, each call in its own short-lived context from the
 * factory. It reads the tenant's LE document folder. It also upserts one tMdkLeProcess row per
 * process id, holding the type, the serialized metadata, the portal system version given at
 * construction and the update time.
 */
using System.Text.Json;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Database.Tables;
using Torrador.MDKPortal.Helic.Models;

namespace Torrador.FileTransfer.Service.Common.Dataflow.Utils;

/// <summary>
/// The tenant database of the LE-portal dataflow.
/// </summary>
public class LePortalDataflowDbManager
{
    private readonly MdmScopedDatabaseFactory _databaseFactory;
    private readonly string _systemVersion;
    private readonly ILogger _logger;
    private readonly PerformContext? _context;

    public LePortalDataflowDbManager(MdmScopedDatabaseFactory databaseFactory, string systemVersion, ILogger logger, PerformContext? context)
    {
        _databaseFactory = databaseFactory;
        _systemVersion = systemVersion;
        _logger = logger;
        _context = context;
    }

    /// <summary>The tenant's LE document folder (tMdkLeConfig.DocumentFolder).</summary>
    public async Task<string?> GetDocumentFolder(CancellationTokenSource cancellationTokenSource)
    {
        await using var db = _databaseFactory.CreateDbContext();
        // Takes the folder of the first config row, or null when the table has no rows.
        return await db.tMdkLeConfig.Select(c => c.DocumentFolder).FirstOrDefaultAsync(cancellationTokenSource.Token).ConfigureAwait(false);
    }

    /// <summary>Stores the process's metadata, replacing what an earlier run stored.</summary>
    public async Task HandleProcessResponse(ProcessGetResponse process, CancellationToken cancellationToken)
    {
        await using var db = _databaseFactory.CreateDbContext();
        // Looks up the row by VorgangsId, so a process seen again updates its existing row instead
        // of adding a second one.
        var entry = await db.tMdkLeProcess.FirstOrDefaultAsync(p => p.VorgangsId == process.VorgangsId, cancellationToken).ConfigureAwait(false);
        if (entry == null)
        {
            entry = new tMdkLeProcess { VorgangsId = process.VorgangsId };
            db.tMdkLeProcess.Add(entry);
        }

        entry.VorgangsTyp = process.VorgangsTyp.ToString();
        // Serializes with the runtime type, so the fields of the derived process type are
        // included, not only those of ProcessGetResponse.
        entry.Metadata = JsonSerializer.Serialize(process, process.GetType(), ProcessGetResponse.JsonOptions);
        entry.SystemVersion = _systemVersion;
        // Stored in local time.
        entry.UpdateTime = DateTime.Now;
        // Saves once per process. A failure throws to the calling stage, which logs it and drops
        // the item.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogDebug(_context?.BackgroundJob.Id, "Stored process {VorgangsId}", process.VorgangsId);
    }
}
