namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

/// <summary>MBEG: a message of the MD about a case (INV's case number) with its reason (TXT).</summary>
public class MBEG : Message301
{
}
