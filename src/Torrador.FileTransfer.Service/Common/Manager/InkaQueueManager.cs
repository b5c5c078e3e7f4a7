using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Manager;

public class InkaQueueManager : IInkaQueueManager
{
    public Task<bool> Enqueue(tMdkInkaQueue entry, string tenant) => throw new NotImplementedException();
}
