// Stand-in for Torrador.MDKM.Database: an INKA message waiting to be delivered.
namespace Torrador.MDKM.Database.Tables;

public class tMdkInkaQueue
{
    public int Id { get; set; }
    public string? Tenant { get; set; }
    public string? Institution { get; set; }
    public int MessageId { get; set; }
    public string? Message { get; set; }
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? OutputFolder { get; set; }
    public string? FileName { get; set; }
    public DateTime EnqueueTime { get; set; }
    public int EnqueuedUserId { get; set; }
    public bool? IsTransmitted { get; set; }
    public DateTime? TransmissionTime { get; set; }
    public int RepetitionCount { get; set; }
}
