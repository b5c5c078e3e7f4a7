// Stand-in for Torrador.MDKPortal.Helic: a process as the search returns it.
using Torrador.MDKPortal.Helic.Models.Enums;

namespace Torrador.MDKPortal.Helic.Classes.Search;

/// <summary>A process found by the search.</summary>
public class ProcessResponse
{
    public string VorgangsId { get; set; } = string.Empty;
    public ProcessType VorgangsTyp { get; set; }
    public string? Herkunft { get; set; }
    public string? FallNr { get; set; }
    public string? Auftragsnummer { get; set; }
    public string? Status { get; set; }
    public string? IkNummer { get; set; }
    public string? VorgangsStatus { get; set; }
    public string? BearbeiterBenutzerName { get; set; }
    public string? Name { get; set; }
    public DateTime? Update { get; set; }
    public DateTime? ErstelltAm { get; set; }
    public DateTime? Frist { get; set; }
    public DateTime? GesperrtAm { get; set; }
}
