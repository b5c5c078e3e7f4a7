// Stand-in for Torrador.MDKPortal.Helic's HelicClient: serves the MD LE portal from a local folder (see README.md).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Torrador.MDKPortal.Helic.Classes.Search;
using Torrador.MDKPortal.Helic.Lib;
using Torrador.MDKPortal.Helic.Models;

namespace Torrador.MDKPortal.Helic;

/// <summary>The client of the MD LE portal, signed in with the hospital's client id and secret.</summary>
public class HelicClient(string portalFolder, string clientId, string clientSecret, string clientName)
{
    private static HelicClientMiddleware.HelicVersion _helicVersion = HelicClientMiddleware.HelicVersion.V2;

    public string ClientId { get; } = clientId;

    public string ClientSecret { get; } = clientSecret;

    public string ClientName { get; } = clientName;

    /// <summary>Sets the API version that every client asks for.</summary>
    public static void SetHelicVersion(HelicClientMiddleware.HelicVersion version, ILogger? logger = null, object? context = null)
    {
        _helicVersion = version;
        logger?.LogDebug("Helic API version set to {Version}", version);
    }

    /// <summary>The API version that every client asks for.</summary>
    public static string GetHelicVersion() => _helicVersion.ToString();

    /// <summary>The portal's system version; fails when the portal can't be reached.</summary>
    public Task<string> SystemVersionAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(portalFolder))
        {
            throw new HttpRequestException($"The LE portal {portalFolder} is not reachable.");
        }

        return Task.FromResult($"Helic stand-in {GetHelicVersion()}");
    }

    /// <summary>The processes that match every set field of the query, ordered by Update, paged by Offset/Limit.</summary>
    public async Task<IList<ProcessResponse>> ProcessSearchAsync(ProcessSearchQuery query, CancellationToken cancellationToken)
    {
        var found = new List<ProcessResponse>();
        foreach (var file in Directory.EnumerateFiles(portalFolder, "*.json"))
        {
            var process = JsonSerializer.Deserialize<ProcessResponse>(
                await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false), ProcessGetResponse.JsonOptions)!;
            if (Matches(query, process))
            {
                found.Add(process);
            }
        }

        return found.OrderBy(p => p.Update).ThenBy(p => p.VorgangsId)
            .Skip(query.Offset ?? 0).Take(query.Limit ?? int.MaxValue).ToList();
    }

    /// <summary>The process's aggregate as JSON, its documents being the files beside it.</summary>
    public async Task<string> AggregateGetAsync(string vorgangsId, CancellationToken cancellationToken)
    {
        var aggregate = JsonNode.Parse(await File.ReadAllTextAsync(ProcessFile(vorgangsId), cancellationToken).ConfigureAwait(false))!;
        var folder = Path.Combine(portalFolder, vorgangsId);
        var documents = Directory.Exists(folder) ? Directory.GetFiles(folder).Order() : Enumerable.Empty<string>();
        aggregate["Dokumente"] = new JsonArray(documents
            .Select(d => (JsonNode)new JsonObject { ["Dateiname"] = Path.GetFileName(d) }).ToArray());
        return aggregate.ToJsonString();
    }

    /// <summary>The content of a document of the process.</summary>
    public Task<byte[]> DocumentGetAsync(string vorgangsId, string dateiname, CancellationToken cancellationToken) =>
        File.ReadAllBytesAsync(Path.Combine(portalFolder, vorgangsId, Path.GetFileName(dateiname)), cancellationToken);

    /// <summary>Uploads a document to the process.</summary>
    public async Task DocumentUploadAsync(string vorgangsId, string dateiname, Stream content, CancellationToken cancellationToken)
    {
        if (!File.Exists(ProcessFile(vorgangsId)))
        {
            throw new HttpRequestException($"The process {vorgangsId} is unknown to the LE portal.");
        }

        var folder = Directory.CreateDirectory(Path.Combine(portalFolder, "uploads", vorgangsId)).FullName;
        await using var target = File.Create(Path.Combine(folder, Path.GetFileName(dateiname)));
        await content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    }

    private string ProcessFile(string vorgangsId) => Path.Combine(portalFolder, Path.GetFileName(vorgangsId) + ".json");

    private static bool Matches(ProcessSearchQuery q, ProcessResponse p) =>
        Is(q.Herkunft, p.Herkunft) && (q.VorgangsTyp == null || q.VorgangsTyp == p.VorgangsTyp) && Is(q.FallNr, p.FallNr)
        && Is(q.Auftragsnummer, p.Auftragsnummer) && Is(q.Status, p.Status) && Is(q.IkNummer, p.IkNummer)
        && Is(q.VorgangsStatus, p.VorgangsStatus) && Is(q.BearbeiterBenutzerName, p.BearbeiterBenutzerName) && Is(q.Name, p.Name)
        && Within(p.Update, q.UpdateVon, q.UpdateBis) && Within(p.ErstelltAm, q.ErstelltAmVon, q.ErstelltAmBis)
        && Within(p.Frist, q.FristVon, q.FristBis) && (q.GesperrtAm == null || p.GesperrtAm?.Date == q.GesperrtAm.Value.Date);

    private static bool Is(string? wanted, string? value) => wanted == null || wanted == value;

    private static bool Within(DateTime? value, DateTime? from, DateTime? to) =>
        (from == null || value >= from) && (to == null || value <= to);
}
