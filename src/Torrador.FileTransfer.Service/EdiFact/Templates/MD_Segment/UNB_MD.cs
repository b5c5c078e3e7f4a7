using EdiFabric.Core.Model.Edi.Edifact;

namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Segment;

/// <summary>
/// Builds the UNB of a §301 interchange.
/// </summary>
public static class UNB_MD
{
    /// <summary>The UNB from sender to receiver prepared at the time, with a reference made from that time.</summary>
    public static UNB Build(string senderIk, string receiverIk, DateTime time) => new()
    {
        Sender = senderIk,
        Receiver = receiverIk,
        Date = time.ToString("yyMMdd"),
        Time = time.ToString("HHmm"),
        ControlReference = time.ToString("yyMMddHHmmssff")
    };
}
