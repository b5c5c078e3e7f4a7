// Stand-in for Torrador.MDKM.Database: the versions the database was updated to, with their dates.
namespace Torrador.MDKM.Database.Tables;

public class tMdkDatabaseVersion
{
    public int Id { get; set; }
    public int Major { get; set; }
    public int Minor { get; set; }
    public int Revision { get; set; }
    public DateTime UpdateDate { get; set; }
}
