// Stand-in for Torrador.MDKM.Database: one LE-portal run of a process type, with its queries and what it handled.
namespace Torrador.MDKM.Database.Tables;

public class tMdkLeProcessUpdateState
{
    public int Id { get; set; }
    public string? VorgangsType { get; set; }
    public DateTime UpdateTime { get; set; }
    public int DataCount { get; set; }
    public string? Queries { get; set; }
    public string? Responses { get; set; }
}
