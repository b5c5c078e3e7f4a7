namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

public class ANFM : MBEG
{
}
