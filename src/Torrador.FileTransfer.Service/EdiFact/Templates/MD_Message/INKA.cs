namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

/// <summary>INKA: an information of the hospital to the health insurance about a case.</summary>
public class INKA : Message301
{
}
