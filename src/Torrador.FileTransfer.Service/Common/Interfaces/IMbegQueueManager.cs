using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Interfaces;

/// <summary>
/// Delivers queued MBEG messages.
/// </summary>
public interface IMbegQueueManager
{
    Task<bool> Enqueue(tMdkMbegQueue entry);
}
