// Stand-in for Torrador.MDKM.Database: an MBEG message waiting to be delivered.
namespace Torrador.MDKM.Database.Tables;

public class tMdkMbegQueue
{
    public int Id { get; set; }
    public string? Message { get; set; }
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? OutputFolder { get; set; }
    public string? FileName { get; set; }
    public bool? IsTransmitted { get; set; }
    public DateTime? TransmissionTime { get; set; }
    public int RepetitionCount { get; set; }
}
