// Stand-in for Torrador.MDKM.Database: the head of a §301 message (INKA and others).
using System.ComponentModel.DataAnnotations;

namespace Torrador.MDKM.Database.Tables;

public class KAIN_INKA_Kopf
{
    [Key]
    public int NachrNr { get; set; }
    public string? NachrTyp { get; set; }
    public DateTime? ErstellDat { get; set; }
    public int? Status { get; set; }
    public int? MsgState { get; set; }
}
