/*
 * Takes each process, fetches from the portal every document whose file is not yet in the
 * process's document folder, saves it through the file manager, and passes the same process on.
 * Documents already on disk are skipped, so a rerun fetches only what is missing.
 */
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common.Dataflow.Utils;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.MDKPortal.Helic.Models;

namespace Torrador.FileTransfer.Service.Common.Dataflow;

/// <summary>
/// Downloads each document of a process that is not yet in the LE document folder and saves it there.
/// </summary>
public class LePortalDownloadManager : LePortalDataflowManager<ProcessGetResponse, ProcessGetResponse>
{
    private readonly LePortalDataflowHelicManager _helicManager;
    private readonly LePortalDataflowFileManager _fileManager;

    public LePortalDownloadManager(WorkerConfiguration workerConfiguration, string tenantName, LePortalDataflowDbManager dbManager,
        LePortalDataflowHelicManager helicManager, LePortalDataflowFileManager fileManager,
        CancellationTokenSource cancellationTokenSource, ILogger logger, PerformContext? context)
        : base(tenantName, cancellationTokenSource.Token, logger, context)
    {
        _helicManager = helicManager;
        _fileManager = fileManager;
    }

    protected override async Task<IEnumerable<ProcessGetResponse>> Handle(ProcessGetResponse process)
    {
        // Fetches documents one after another. A failure ends the item in the base stage's catch,
        // and the remaining documents of that process are not saved in this run.
        foreach (var document in process.Dokumente.Where(d => !_fileManager.IsDownloaded(process.VorgangsId, d.Dateiname)))
        {
            var content = await _helicManager.DocumentGet(process.VorgangsId, document.Dateiname, CancellationToken).ConfigureAwait(false);
            await _fileManager.SaveDocument(process.VorgangsId, document.Dateiname, content, CancellationToken).ConfigureAwait(false);
        }

        // Passes the process on even when nothing was downloaded.
        return new[] { process };
    }
}
