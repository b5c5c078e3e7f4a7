using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Manager;

/// <summary>
/// Delivers a queued MBEG message as the INKA queue does: to its output folder or its URL.
/// </summary>
public class MbegQueueManager : IMbegQueueManager
{
    private readonly ILogger<MbegQueueManager> _logger;

    public MbegQueueManager(ILogger<MbegQueueManager> logger)
    {
        _logger = logger;
    }

    /// <summary>Delivers the entry; success marks it transmitted, failure counts a repetition. True when delivered.</summary>
    public async Task<bool> Enqueue(tMdkMbegQueue entry)
    {
        var sent = await InkaQueueManager.Deliver(entry.Message, entry.OutputFolder, entry.FileName, entry.Url, entry.Username, entry.Password, _logger, $"MBEG {entry.Id}").ConfigureAwait(false);
        if (sent)
        {
            (entry.IsTransmitted, entry.TransmissionTime) = (true, DateTime.Now);
        }
        else
        {
            entry.RepetitionCount++;
        }

        return sent;
    }
}
