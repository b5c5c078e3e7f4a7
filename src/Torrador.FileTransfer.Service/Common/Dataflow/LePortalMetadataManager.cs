/*
 * A stage for one process type: it accepts only processes of type T, hands each one to its
 * handler, records the process id in the run detail and passes the process on. Several such stages
 * can share one source, with each taking its own type.
 */
using Hangfire.Server;
using Torrador.FileTransfer.Service.Common.Dataflow.Utils;
using Torrador.FileTransfer.Service.Configuration;
using Microsoft.Extensions.Logging;
using Torrador.MDKPortal.Helic.Models;

namespace Torrador.FileTransfer.Service.Common.Dataflow;

/// <summary>
/// Hands each process of type <typeparamref name="T"/> to its handler and passes the process on for its documents.
/// </summary>
public class LePortalMetadataManager<T> : LePortalDataflowManager<ProcessGetResponse, ProcessGetResponse>
    where T : ProcessGetResponse
{
    private readonly Func<T, CancellationToken, Task> _handler;

    public LePortalMetadataManager(LePortalDataflowDbManager dbManager, WorkerConfiguration workerConfiguration, string tenantName,
        Func<T, CancellationToken, Task> handler, CancellationTokenSource cancellationTokenSource, ILogger logger, PerformContext? context)
        : base(tenantName, cancellationTokenSource.Token, logger, context)
    {
        _handler = handler;
    }

    /// <summary>The process type as LePortalSearchRequest.VorgangsTyp names it.</summary>
    public override string DataType => ProcessGetResponse.Types.First(t => t.Value == typeof(T)).Key.ToString();

    /// <summary>
    /// The base stage sends a result only to stages whose Accepts is true, so items arriving
    /// through links always pass the cast in Handle.
    /// </summary>
    public override bool Accepts(ProcessGetResponse item) => item is T;

    protected override async Task<IEnumerable<ProcessGetResponse>> Handle(ProcessGetResponse process)
    {
        await _handler((T)process, CancellationToken).ConfigureAwait(false);
        // Recorded only after the handler returns, so failed processes do not appear in the run
        // detail.
        Details.Enqueue(process.VorgangsId);
        return new[] { process };
    }
}
