/*
 * Turns each found process into its full typed process. It fetches the aggregate JSON and writes
 * it to the responses folder under the process id. It then parses the same JSON into a
 * ProcessGetResponse, whose runtime type decides which metadata stages accept it.
 */
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common.Dataflow.Utils;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.MDKPortal.Helic.Classes.Search;
using Torrador.MDKPortal.Helic.Models;

namespace Torrador.FileTransfer.Service.Common.Dataflow;

/// <summary>
/// Fetches the aggregate of each process, keeps its JSON in the responses folder and passes on the typed process.
/// </summary>
public class LePortalProcessManager : LePortalDataflowManager<ProcessResponse, ProcessGetResponse>
{
    private readonly LePortalDataflowFileManager _fileManager;
    private readonly Func<ProcessResponse, CancellationToken, Task<string>> _aggregateGet;

    public LePortalProcessManager(WorkerConfiguration workerConfiguration, string tenantName, LePortalDataflowFileManager fileManager,
        Func<ProcessResponse, CancellationToken, Task<string>> aggregateGet, CancellationToken cancellationToken, ILogger logger,
        PerformContext? context)
        : base(tenantName, cancellationToken, logger, context)
    {
        _fileManager = fileManager;
        _aggregateGet = aggregateGet;
    }

    protected override async Task<IEnumerable<ProcessGetResponse>> Handle(ProcessResponse process)
    {
        var json = await _aggregateGet(process, CancellationToken).ConfigureAwait(false);
        // The JSON is saved before it is parsed, so a response that fails to parse is still on
        // disk.
        await _fileManager.SaveResponse(process.VorgangsId, json, CancellationToken).ConfigureAwait(false);
        // Each found process yields exactly one typed process.
        return new[] { ProcessGetResponse.FromJson(json) };
    }
}
