// Stand-in for Torrador.MDKPortal.Helic: the process types of the MD LE portal.
namespace Torrador.MDKPortal.Helic.Models.Enums;

/// <summary>The type of an LE-portal process (its "VorgangsTyp").</summary>
public enum ProcessType
{
    Anforderung,
    Emit,
    Epg,
    Information,
    Ubl,
    Vbt,
    Vdp,
    Strpruefung
}
