// Stand-in for Torrador.MDKM.Database: a row of the Campus statistics workbook of a quarter.
namespace Torrador.MDKM.Database.Tables;

public class tmdkStatistics
{
    public int Id { get; set; }
    public int Year { get; set; }
    public int Quarter { get; set; }
    public string Ik { get; set; } = string.Empty;
    public string? Hospital { get; set; }
    public decimal? AuditRate { get; set; }
}
