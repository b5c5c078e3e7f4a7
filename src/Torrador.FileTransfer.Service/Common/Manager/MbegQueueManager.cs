using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Manager;

public class MbegQueueManager : IMbegQueueManager
{
    public Task<bool> Enqueue(tMdkMbegQueue entry) => throw new NotImplementedException();
}
