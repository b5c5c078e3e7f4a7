using System.Text;
using EdiFabric;
using EdiFabric.Core.Model.Edi.Edifact;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service.Common.Manager;

/// <summary>
/// Reads and writes §301 interchanges (EDIFACT, UNOC: segment terminator ', element +, component :, release character ?).
/// </summary>
public class MessageHelper301
{
    private const string MessageVersion = "24:000:00";

    /// <summary>The items of type T of the interchange file: its UNB headers for T = UNB, else its messages of type T.</summary>
    public async Task<List<T>> ParseMessage<T>(string file, ILogger logger)
    {
        var items = new List<T>();
        await foreach (var item in Read<T>(file).ConfigureAwait(false))
        {
            items.Add(item);
        }

        return items;
    }

    /// <summary>The messages of the interchange file whose UNH names the type T.</summary>
    public IAsyncEnumerable<T> ParseMessageAsync<T>(string file, ILogger logger) where T : Message301 => Read<T>(file);

    /// <summary>The INKA message of the KAIN_INKA_Kopf row with that number and the file name to write it under; (null, "") without such a row.</summary>
    public static async Task<(INKA? Message, string FileName)> BuildInkaMessage(int nachrNr, MDKMAppDbContext db, ILogger logger, PerformContext? context)
    {
        var head = await db.KAIN_INKA_Kopf.AsNoTracking().FirstOrDefaultAsync(k => k.NachrNr == nachrNr).ConfigureAwait(false);
        if (head is null)
        {
            logger.LogWarning(context?.BackgroundJob.Id, "No KAIN_INKA_Kopf row with NachrNr {NachrNr}", nachrNr);
            return (null, string.Empty);
        }

        var message = new INKA();
        message.FKT.Verarbeitungskennzeichen_01 = "10";
        message.FKT.LaufendeNummer_02 = "01";
        message.FKT.IkAbsender_03 = head.IkAbsender ?? string.Empty;
        message.FKT.IkEmpfänger_04 = head.IkEmpfaenger ?? string.Empty;
        message.INV.Versichertennummer_01 = head.VersNr ?? string.Empty;
        message.INV.FallNr_06 = head.FallNr ?? string.Empty;
        message.TXT.Text_01 = head.Text ?? string.Empty;
        return (message, $"INKA_{nachrNr}.edi");
    }

    /// <summary>The interchange of the message under the UNB as EDIFACT text: UNB, UNH ... UNT with its segment count, UNZ.</summary>
    public Task<string> WriteMessageToString(INKA message, UNB unb, ILogger logger)
    {
        var body = message.Segments.Where(s => s.Elements.Length > 0).Select(s => Write([[s.GetType().Name], .. s.Elements])).ToList();
        var text = new StringBuilder()
            .Append(Write([["UNB"], ["UNOC", "3"], [unb.Sender], [unb.Receiver], [unb.Date, unb.Time], [unb.ControlReference]]))
            .Append(Write([["UNH"], ["1"], [nameof(INKA), .. MessageVersion.Split(':')]]))
            .AppendJoin(string.Empty, body)
            .Append(Write([["UNT"], [(body.Count + 2).ToString()], ["1"]]))
            .Append(Write([["UNZ"], ["1"], [unb.ControlReference]]));
        return Task.FromResult(text.ToString());
    }

    /// <summary>Asks the EDIFACT library's licence token service for a token; a refusal is logged and gives false.</summary>
    public async Task<bool> IsEdifactTokenValid(ILogger logger)
    {
        try
        {
            await TokenService.GetTokenAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The EDIFACT licence token was refused: {Reason}", ex.Message);
            return false;
        }
    }

    private static string At(string[][] segment, int element, int component = 0) =>
        element < segment.Length && component < segment[element].Length ? segment[element][component] : string.Empty;

    private static string Write(string[][] segment) =>
        string.Join('+', segment.Select(e => string.Join(':', e.Select(c => c.Replace("?", "??").Replace(":", "?:").Replace("+", "?+").Replace("'", "?'"))))) + "'";

    private static async IAsyncEnumerable<T> Read<T>(string file)
    {
        var text = await File.ReadAllTextAsync(file, Encoding.Latin1).ConfigureAwait(false);
        Message301? message = null;
        foreach (var segment in Segments(text))
        {
            switch (segment[0][0])
            {
                case "UNB" when typeof(T) == typeof(UNB):
                    yield return (T)(object)new UNB { Sender = At(segment, 2), Receiver = At(segment, 3), Date = At(segment, 4), Time = At(segment, 4, 1), ControlReference = At(segment, 5) };
                    break;
                case "UNH" when segment.Length > 2 && segment[2][0] == typeof(T).Name:
                    message = (Message301)Activator.CreateInstance(typeof(T))!;
                    break;
                case "UNT" when message != null:
                    yield return (T)(object)message;
                    message = null;
                    break;
                default:
                    message?.Read(segment);
                    break;
            }
        }
    }

    /// <summary>The segments of EDIFACT text, each as its elements of components, with released characters taken as they are.</summary>
    private static IEnumerable<string[][]> Segments(string text)
    {
        var segment = new List<string[]>();
        var element = new List<string>();
        var value = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '?' && i + 1 < text.Length)
            {
                value.Append(text[++i]);
            }
            else if (c is ':' or '+' or '\'')
            {
                element.Add(value.ToString());
                value.Clear();
                if (c == ':')
                {
                    continue;
                }

                segment.Add([.. element]);
                element.Clear();
                if (c == '\'')
                {
                    yield return [.. segment];
                    segment.Clear();
                }
            }
            else if (c is not ('\r' or '\n'))
            {
                value.Append(c);
            }
        }
    }
}
