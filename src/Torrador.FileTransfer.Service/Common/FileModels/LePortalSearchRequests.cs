using System.Xml.Serialization;
using Torrador.MDKM.Common.Extensions;
using Torrador.MDKPortal.Helic.Models.Enums;

namespace Torrador.FileTransfer.Service.Common.FileModels;

/// <summary>
/// The root of config/LePortalSearchRequests.xml: the search groups of the LE portal.
/// </summary>
[XmlRoot("LePortalSearchRequests")]
public class LePortalSearchRequests
{
    [XmlElement("LePortalSearchRequestGroup")]
    public List<LePortalSearchRequestGroup>? LePortalSearchRequestGroups { get; set; }
}

/// <summary>
/// A group of searches that one recurring job runs per tenant IK.
/// </summary>
public class LePortalSearchRequestGroup
{
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    /// <summary>Runs once per tenant: the run sets the program state of <see cref="ProgramStateKey"/>.</summary>
    public bool IsOneTimeExecution { get; set; }

    public string ProgramStateKey { get; set; } = string.Empty;

    /// <summary>A cron expression.</summary>
    public string ExecutionInterval { get; set; } = string.Empty;

    [XmlElement("LePortalSearchRequest")]
    public List<LePortalSearchRequest>? LePortalSearchRequest { get; set; }
}

/// <summary>
/// One search of the LE portal. Of each date's AddDays (days from today), SinceLastRun (the last run of this
/// process type that found something) and DateTime settings the first one set is used.
/// </summary>
public class LePortalSearchRequest
{
    public string? Herkunft { get; set; }
    public int? Offset { get; set; }
    public int? Limit { get; set; }

    /// <summary>The process type by its name (<see cref="ProcessType"/>).</summary>
    public string? VorgangsTyp { get; set; }

    /// <summary>The process type that <see cref="VorgangsTyp"/> names, if any.</summary>
    [XmlIgnore]
    public ProcessType? VorgangsTypEnum => VorgangsTyp.TryParseOwnValue(true, out ProcessType type) ? type : null;

    public string? FallNr { get; set; }
    public string? Auftragsnummer { get; set; }
    public string? Status { get; set; }
    public string? IkNummer { get; set; }
    public string? VorgangsStatus { get; set; }
    public string? BearbeiterBenutzerName { get; set; }
    public string? Name { get; set; }

    public int? UpdateVonAddDays { get; set; }
    public bool? UpdateVonSinceLastRun { get; set; }
    public DateTime? UpdateVonDateTime { get; set; }
    public int? UpdateBisAddDays { get; set; }
    public bool? UpdateBisSinceLastRun { get; set; }
    public DateTime? UpdateBisDateTime { get; set; }
    public int? ErstelltAmVonAddDays { get; set; }
    public bool? ErstelltAmVonSinceLastRun { get; set; }
    public DateTime? ErstelltAmVonDateTime { get; set; }
    public int? ErstelltAmBisAddDays { get; set; }
    public bool? ErstelltAmBisSinceLastRun { get; set; }
    public DateTime? ErstelltAmBisDateTime { get; set; }
    public int? FristVonAddDays { get; set; }
    public bool? FristVonSinceLastRun { get; set; }
    public DateTime? FristVonDateTime { get; set; }
    public int? FristBisAddDays { get; set; }
    public bool? FristBisSinceLastRun { get; set; }
    public DateTime? FristBisDateTime { get; set; }
    public int? GesperrtAmAddDays { get; set; }
    public bool? GesperrtAmSinceLastRun { get; set; }
    public DateTime? GesperrtAmDateTime { get; set; }
}
