using EdiFabric.Core.Model.Edi.Edifact;

namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Segment;

public static class UNB_MD
{
    public static UNB Build(string senderIk, string receiverIk, DateTime time) => throw new NotImplementedException();
}
