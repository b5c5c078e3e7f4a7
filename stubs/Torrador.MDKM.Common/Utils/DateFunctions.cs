// Stand-in for Torrador.MDKM.Common's DateFunctions.
namespace Torrador.MDKM.Common.Utils;

public static class DateFunctions
{
    /// <summary>The date's quarter and year.</summary>
    public static (int quarter, int year) GetConsideredQuarterAndYear(DateTime date) => ((date.Month + 2) / 3, date.Year);
}
