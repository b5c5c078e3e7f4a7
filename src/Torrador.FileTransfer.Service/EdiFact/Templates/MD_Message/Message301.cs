using Torrador.FileTransfer.Service.EdiFact.Templates.MD_Segment;

namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

/// <summary>
/// A §301 message: UNH+reference+TYPE:version' FKT INV TXT UNT; the message type is the class name.
/// </summary>
public abstract class Message301
{
    public FKT FKT { get; set; } = new();

    public INV INV { get; set; } = new();

    public TXT TXT { get; set; } = new();

    /// <summary>The segments between UNH and UNT, in their order.</summary>
    internal Segment[] Segments => [FKT, INV, TXT];

    /// <summary>Takes the elements of a segment that the message holds; others are skipped.</summary>
    internal void Read(string[][] segment)
    {
        var target = Segments.FirstOrDefault(s => s.GetType().Name == segment[0][0]);
        if (target != null)
        {
            target.Elements = segment[1..];
        }
    }
}
