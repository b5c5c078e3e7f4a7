// Stand-in for Torrador.MDKPortal.Helic: the process search of the MD LE portal; every set field filters.
using Torrador.MDKPortal.Helic.Models.Enums;

namespace Torrador.MDKPortal.Helic.Classes.Search;

/// <summary>A process search; unset fields don't filter, Offset/Limit page the result ordered by Update.</summary>
public class ProcessSearchQuery
{
    public string? Herkunft { get; set; }
    public int? Offset { get; set; }
    public int? Limit { get; set; }
    public ProcessType? VorgangsTyp { get; set; }
    public string? FallNr { get; set; }
    public string? Auftragsnummer { get; set; }
    public string? Status { get; set; }
    public string? IkNummer { get; set; }
    public string? VorgangsStatus { get; set; }
    public string? BearbeiterBenutzerName { get; set; }
    public string? Name { get; set; }
    public DateTime? UpdateVon { get; set; }
    public DateTime? UpdateBis { get; set; }
    public DateTime? ErstelltAmVon { get; set; }
    public DateTime? ErstelltAmBis { get; set; }
    public DateTime? FristVon { get; set; }
    public DateTime? FristBis { get; set; }

    /// <summary>The day the process was locked.</summary>
    public DateTime? GesperrtAm { get; set; }
}
