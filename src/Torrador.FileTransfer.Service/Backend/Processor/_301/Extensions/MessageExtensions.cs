using System.Globalization;
using EdiFabric.Core.Model.Edi.Edifact;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Backend.Processor._301.Extensions;

/// <summary>
/// Reads what the §301 import stores from interchange headers and messages.
/// </summary>
public static class MessageExtensions
{
    /// <summary>The date and time of preparation of the interchange; null when missing or invalid.</summary>
    public static DateTime? GetMessageTime(this UNB? unb) =>
        DateTime.TryParseExact(unb?.Date + unb?.Time, "yyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : null;

    /// <summary>The tMdkAnfmMbeg row of the message: its case number, reason and message type; null when it names no case.</summary>
    public static Task<tMdkAnfmMbeg?> Convert2TMdkAnfmMbeg(this MBEG message, MDKMAppDbContext db, CancellationToken cancellationToken) =>
        Task.FromResult(string.IsNullOrEmpty(message.INV.FallNr_06)
            ? null
            : new tMdkAnfmMbeg { FallNr = message.INV.FallNr_06, Begruedung = message.TXT.Text_01, NachrTyp = message.GetType().Name });
}
