namespace Torrador.FileTransfer.Service.Common.FileModels;

/// <summary>
/// A row of an Amondis receivables file: its header names are these property names.
/// </summary>
public class AmondisImportFileModel
{
    /// <summary>The hospital's case number.</summary>
    public string? CaseIdHospital { get; set; }

    /// <summary>The number of the case's invoice.</summary>
    public string? InvoiceNumber { get; set; }

    /// <summary>What is still owed on the invoice.</summary>
    public decimal? OutstandingAmount { get; set; }

    /// <summary>When the file was made: set from the file, not read from it.</summary>
    public DateTime CreationDate { get; set; }
}
