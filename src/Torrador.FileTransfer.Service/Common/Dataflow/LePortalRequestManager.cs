/*
 * The first stage of the chain: callers post search queries, the search runs for each query, and
 * every found process that the validity check accepts is passed on. Each query is also kept as
 * JSON in the run detail. Nothing links into this stage, so its block completes only when
 * Completion is called after the last post.
 */
using System.Text.Json;
using System.Threading.Tasks.Dataflow;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKPortal.Helic.Classes.Search;
using Torrador.MDKPortal.Helic.Models;

namespace Torrador.FileTransfer.Service.Common.Dataflow;

/// <summary>
/// Runs the search of each posted query and passes on each found process that the validity check accepts.
/// </summary>
public class LePortalRequestManager : LePortalDataflowManager<ProcessSearchQuery, ProcessResponse>
{
    private readonly Func<ProcessSearchQuery, CancellationToken, Task<IList<ProcessResponse>>> _search;
    private readonly Func<ProcessResponse, CancellationToken, Task<bool>> _isValid;

    public LePortalRequestManager(WorkerConfiguration workerConfiguration, string tenantName,
        Func<ProcessSearchQuery, CancellationToken, Task<IList<ProcessResponse>>> search,
        Func<ProcessResponse, CancellationToken, Task<bool>> isValid, CancellationToken cancellationToken, ILogger logger,
        PerformContext? context)
        : base(tenantName, cancellationToken, logger, context)
    {
        _search = search;
        _isValid = isValid;
    }

    /// <summary>Queues a search.</summary>
    public bool Post(ProcessSearchQuery query)
    {
        // Creates the block on first use, so posting works without an earlier LinkTo.
        Initialize();
        // Post returns false when the block declines the query, for example after the block has
        // been completed.
        return Input.Post(query);
    }

    protected override async Task<IEnumerable<ProcessResponse>> Handle(ProcessSearchQuery query)
    {
        Details.Enqueue(JsonSerializer.Serialize(query, ProcessGetResponse.JsonOptions));
        var valid = new List<ProcessResponse>();
        foreach (var response in await _search(query, CancellationToken).ConfigureAwait(false))
        {
            // Runs the checks one by one in search order. A check that throws ends the whole query
            // in the base stage's catch, and none of that query's processes are passed on.
            if (await _isValid(response, CancellationToken).ConfigureAwait(false))
            {
                valid.Add(response);
            }
        }

        // The count covers only the processes that passed the check, not all that were found.
        Logger.LogDebug(Context?.BackgroundJob.Id, "Search of {TenantName} found {Count} new processes", TenantName, valid.Count);
        return valid;
    }
}
