using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Interfaces;

/// <summary>
/// Delivers queued INKA messages.
/// </summary>
public interface IInkaQueueManager
{
    Task<bool> Enqueue(tMdkInkaQueue entry, string tenant);
}
