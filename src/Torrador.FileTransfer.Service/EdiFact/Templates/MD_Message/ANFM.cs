namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

/// <summary>ANFM: the MD's request about a case; read like an MBEG.</summary>
public class ANFM : MBEG
{
}
