// Stand-in for Torrador.MDKPortal.Helic: the process aggregates, one class per process type.
using System.Text.Json;
using System.Text.Json.Serialization;
using Torrador.MDKPortal.Helic.Classes.Search;
using Torrador.MDKPortal.Helic.Models.Enums;

namespace Torrador.MDKPortal.Helic.Models;

/// <summary>A process with its documents, as the aggregate call returns it.</summary>
public abstract class ProcessGetResponse : ProcessResponse
{
    /// <summary>The aggregate's class of each process type.</summary>
    public static readonly IReadOnlyDictionary<ProcessType, Type> Types = new Dictionary<ProcessType, Type>
    {
        [ProcessType.Anforderung] = typeof(AnforderungProcessGetResponse),
        [ProcessType.Emit] = typeof(EmitProcessGetResponse),
        [ProcessType.Epg] = typeof(EpgProcessGetResponse),
        [ProcessType.Information] = typeof(InformationProcessGetResponse),
        [ProcessType.Ubl] = typeof(UblProcessGetResponse),
        [ProcessType.Vbt] = typeof(VbtProcessGetResponse),
        [ProcessType.Vdp] = typeof(VdpProcessGetResponse),
        [ProcessType.Strpruefung] = typeof(StrpruefungProcessGetResponse)
    };

    /// <summary>The JSON settings of the portal: enums by name.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    public List<ProcessDocument> Dokumente { get; set; } = new();

    /// <summary>Reads an aggregate as the class of its process type.</summary>
    public static ProcessGetResponse FromJson(string json)
    {
        var type = JsonSerializer.Deserialize<ProcessResponse>(json, JsonOptions)!.VorgangsTyp;
        return (ProcessGetResponse)JsonSerializer.Deserialize(json, Types[type], JsonOptions)!;
    }
}

/// <summary>A document of a process.</summary>
public class ProcessDocument
{
    public string Dateiname { get; set; } = string.Empty;
}

public class AnforderungProcessGetResponse : ProcessGetResponse;

public class EmitProcessGetResponse : ProcessGetResponse;

public class EpgProcessGetResponse : ProcessGetResponse;

public class InformationProcessGetResponse : ProcessGetResponse;

public class UblProcessGetResponse : ProcessGetResponse;

public class VbtProcessGetResponse : ProcessGetResponse;

public class VdpProcessGetResponse : ProcessGetResponse;

public class StrpruefungProcessGetResponse : ProcessGetResponse;
