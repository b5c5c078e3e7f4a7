using EdiFabric.Core.Model.Edi.Edifact;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Backend.Processor._301.Extensions;

public static class MessageExtensions
{
    public static DateTime? GetMessageTime(this UNB? unb) => throw new NotImplementedException();

    public static Task<tMdkAnfmMbeg?> Convert2TMdkAnfmMbeg(this MBEG message, MDKMAppDbContext db, CancellationToken cancellationToken) => throw new NotImplementedException();
}
