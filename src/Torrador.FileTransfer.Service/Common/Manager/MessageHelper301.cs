using EdiFabric.Core.Model.Edi.Edifact;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Common.Manager;

public class MessageHelper301
{
    public Task<List<T>> ParseMessage<T>(string file, ILogger logger) => throw new NotImplementedException();

    public IAsyncEnumerable<T> ParseMessageAsync<T>(string file, ILogger logger) => throw new NotImplementedException();

    public static Task<(INKA? Message, string FileName)> BuildInkaMessage(int nachrNr, MDKMAppDbContext db, ILogger logger, PerformContext? context) => throw new NotImplementedException();

    public Task<string> WriteMessageToString(INKA message, UNB unb, ILogger logger) => throw new NotImplementedException();

    public Task<bool> IsEdifactTokenValid(ILogger logger) => throw new NotImplementedException();
}
