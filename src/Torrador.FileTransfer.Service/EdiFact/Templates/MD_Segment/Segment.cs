namespace Torrador.FileTransfer.Service.EdiFact.Templates.MD_Segment;

/// <summary>
/// An EDIFACT segment of a §301 message; its tag is the class name, its elements are held by position (1 = first after the tag).
/// </summary>
public abstract class Segment
{
    /// <summary>The elements, each as its components.</summary>
    internal string[][] Elements { get; set; } = [];

    /// <summary>The first component of the element at the position; empty when missing.</summary>
    protected string this[int position]
    {
        get => position <= Elements.Length ? Elements[position - 1][0] : string.Empty;
        set
        {
            if (Elements.Length < position)
            {
                Elements = [.. Elements, .. Enumerable.Repeat(new[] { string.Empty }, position - Elements.Length)];
            }

            Elements[position - 1] = [value];
        }
    }
}

/// <summary>FKT: processing code, running number, sender IK and receiver IK.</summary>
public class FKT : Segment
{
    public string Verarbeitungskennzeichen_01 { get => this[1]; set => this[1] = value; }
    public string LaufendeNummer_02 { get => this[2]; set => this[2] = value; }
    public string IkAbsender_03 { get => this[3]; set => this[3] = value; }
    public string IkEmpfänger_04 { get => this[4]; set => this[4] = value; }
}

/// <summary>INV: the insured person's number and the hospital's case number.</summary>
public class INV : Segment
{
    public string Versichertennummer_01 { get => this[1]; set => this[1] = value; }
    public string FallNr_06 { get => this[6]; set => this[6] = value; }
}

/// <summary>TXT: free text (the reason of an ANFM/MBEG, the information of an INKA).</summary>
public class TXT : Segment
{
    public string Text_01 { get => this[1]; set => this[1] = value; }
}
