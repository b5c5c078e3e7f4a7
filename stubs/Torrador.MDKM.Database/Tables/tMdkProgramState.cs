// Stand-in for Torrador.MDKM.Database: a program state entry.
namespace Torrador.MDKM.Database.Tables;

public class tMdkProgramState
{
    public int Id { get; set; }
    public string PropertieName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? StateValue { get; set; }
    public DateTime? StateDate { get; set; }
}
