using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.Hangfire.Extensions;
using Torrador.MDKPortal.Helic;
using Torrador.MDKPortal.Helic.Classes.Search;

namespace Torrador.FileTransfer.Service.Common.Dataflow.Utils;

/// <summary>
/// The calls of the LE-portal dataflow to the Helic client.
/// </summary>
public class LePortalDataflowHelicManager
{
    private readonly HelicClient _helicClient;
    private readonly ILogger _logger;
    private readonly PerformContext? _context;

    public LePortalDataflowHelicManager(HelicClient helicClient, ILogger logger, PerformContext? context)
    {
        _helicClient = helicClient;
        _logger = logger;
        _context = context;
    }

    /// <summary>The portal's system version.</summary>
    public Task<string> SystemVersion(CancellationToken cancellationToken) => _helicClient.SystemVersionAsync(cancellationToken);

    /// <summary>The processes that the query finds.</summary>
    public async Task<IList<ProcessResponse>> DoProcessSearch(ProcessSearchQuery query, CancellationToken cancellationToken)
    {
        var found = await _helicClient.ProcessSearchAsync(query, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug(_context?.BackgroundJob.Id, "Search for {VorgangsTyp} found {Count} processes", query.VorgangsTyp, found.Count);
        return found;
    }

    /// <summary>The aggregate of the process as JSON.</summary>
    public Task<string> AggregateGet(ProcessResponse process, CancellationToken cancellationToken) =>
        _helicClient.AggregateGetAsync(process.VorgangsId, cancellationToken);

    /// <summary>The content of a document of the process.</summary>
    public Task<byte[]> DocumentGet(string vorgangsId, string dateiname, CancellationToken cancellationToken) =>
        _helicClient.DocumentGetAsync(vorgangsId, dateiname, cancellationToken);
}
