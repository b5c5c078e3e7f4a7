namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Message;

public class INKA
{
    public FKT FKT { get; set; } = new();
}

public class FKT
{
    public string IkAbsender_03 { get; set; } = string.Empty;
    public string IkEmpfänger_04 { get; set; } = string.Empty;
}
