namespace Torrador.FileTransfer.Service.Common.FileModels;

public class AmondisImportFileModel
{
    public string? CaseIdHospital { get; set; }
    public string? InvoiceNumber { get; set; }
    public decimal? OutstandingAmount { get; set; }
    public DateTime CreationDate { get; set; }
}
