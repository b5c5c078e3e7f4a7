// Stand-in for Torrador.MDKM.Database: an LE-portal process with its metadata.
namespace Torrador.MDKM.Database.Tables;

public class tMdkLeProcess
{
    public int Id { get; set; }
    public string VorgangsId { get; set; } = string.Empty;
    public string? VorgangsTyp { get; set; }

    /// <summary>The process aggregate as JSON.</summary>
    public string? Metadata { get; set; }

    /// <summary>The portal's system version it was read from.</summary>
    public string? SystemVersion { get; set; }
    public DateTime UpdateTime { get; set; }
}
