// Stand-in for Torrador.MDKM.Database: an imported ANFM or MBEG message.
namespace Torrador.MDKM.Database.Tables;

public class tMdkAnfmMbeg
{
    public int Id { get; set; }
    public string? FallNr { get; set; }
    public string? Begruedung { get; set; }
    public string? NachrTyp { get; set; }
    public DateTime? ErstellDat { get; set; }
    public DateTime? AttachedDat { get; set; }
}
