// Stand-in for Torrador.MDKM.Database: a document waiting for (or done with) its upload to an LE-portal process.
namespace Torrador.MDKM.Database.Tables;

public class tMdkLeDocumentUpload
{
    public int Id { get; set; }
    public string VorgangsId { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public bool Uploaded { get; set; }
    public DateTime? UploadDate { get; set; }
}
