// Stand-in for Torrador.MDKM.Database: a case's complaint, with only the columns the Amondis import fills.
namespace Torrador.MDKM.Database.Tables;

public class tMdkComplaint
{
    public int Id { get; set; }
    public string? CaseIdHospital { get; set; }
    public decimal? OutstandingAmount { get; set; }
}
