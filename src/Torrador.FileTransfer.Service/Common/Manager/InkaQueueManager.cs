using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Manager;

/// <summary>
/// Delivers a queued INKA message: written as a file to its output folder, or POSTed to its URL (the SAP endpoint).
/// </summary>
public class InkaQueueManager : IInkaQueueManager
{
    private static readonly HttpClient Client = new();
    private readonly ILogger<InkaQueueManager> _logger;

    public InkaQueueManager(ILogger<InkaQueueManager> logger)
    {
        _logger = logger;
    }

    /// <summary>Delivers the entry; success marks it transmitted, failure counts a repetition. True when delivered.</summary>
    public async Task<bool> Enqueue(tMdkInkaQueue entry, string tenant)
    {
        var sent = await Deliver(entry.Message, entry.OutputFolder, entry.FileName, entry.Url, entry.Username, entry.Password, _logger, $"INKA {entry.MessageId} of {tenant}").ConfigureAwait(false);
        if (sent)
        {
            (entry.IsTransmitted, entry.TransmissionTime) = (true, DateTime.Now);
        }
        else
        {
            entry.RepetitionCount++;
        }

        return sent;
    }

    /// <summary>Writes the message as folder/fileName when both are set, else POSTs it to the URL with Basic authentication; failures are logged.</summary>
    internal static async Task<bool> Deliver(string? message, string? folder, string? fileName, string? url, string? username, string? password, ILogger logger, string what)
    {
        try
        {
            if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(fileName))
            {
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, fileName), message, Encoding.Latin1).ConfigureAwait(false);
                return true;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(message ?? string.Empty, Encoding.Latin1, "application/edifact") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unable to deliver {What}", what);
            return false;
        }
    }
}
