// Stand-in for EdiFabric's EDIFACT interchange header UNB: sender, receiver, date and time of preparation, control reference.
namespace EdiFabric.Core.Model.Edi.Edifact;

/// <summary>The header of an EDIFACT interchange (UNB+UNOC:3+sender+receiver+YYMMDD:HHMM+reference').</summary>
public class UNB
{
    public string Sender { get; set; } = string.Empty;

    public string Receiver { get; set; } = string.Empty;

    /// <summary>Date of preparation, YYMMDD.</summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>Time of preparation, HHMM.</summary>
    public string Time { get; set; } = string.Empty;

    public string ControlReference { get; set; } = string.Empty;
}
