// Stand-in for Torrador.MDKM.Database: an import log entry.
namespace Torrador.MDKM.Database.Tables;

public class tMdkImportServiceLog
{
    public int Id { get; set; }
    public string? Filename { get; set; }
    public string? FilenameAfter { get; set; }
    public DateTime? Lastmodified { get; set; }
    public DateTime? ImportDate { get; set; }
    public string? Category { get; set; }
    public int Status { get; set; }
    public string? Checksum { get; set; }
}
