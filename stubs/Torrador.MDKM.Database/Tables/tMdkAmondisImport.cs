// Stand-in for Torrador.MDKM.Database: an imported Amondis receivable.
namespace Torrador.MDKM.Database.Tables;

public class tMdkAmondisImport
{
    public int Id { get; set; }
    public string? CaseIdHospital { get; set; }
    public string? InvoiceNumber { get; set; }
    public decimal OutstandingAmount { get; set; }
    public DateTime CreationDate { get; set; }
}
