// Stand-in for Torrador.MDKM.Database: the tenant's LE-portal settings.
namespace Torrador.MDKM.Database.Tables;

public class tMdkLeConfig
{
    public int Id { get; set; }

    /// <summary>The folder that LE-portal documents are saved to.</summary>
    public string? DocumentFolder { get; set; }
}
