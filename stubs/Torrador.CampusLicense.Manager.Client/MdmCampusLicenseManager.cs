// Stand-in for the Campus licence manager client (Torrador.CampusLicense.Manager.Client): its server can't be had here,
// so every licence request is refused, and the statistics workbooks are read from a local folder.
namespace Torrador.CampusLicense.Manager.Client;

public class MdmCampusLicenseManager
{
    /// <summary>Connects through the given proxy; the stand-in reaches no server, so it keeps none of them.</summary>
    public MdmCampusLicenseManager(string? proxyUrl, string? proxyUser, string? proxyPassword, bool useSystemProxy)
    {
    }

    /// <summary>The folder holding the statistics workbooks, named Statistics_&lt;year&gt;_Q&lt;quarter&gt;.xlsx.</summary>
    public static string? StatisticsFolder { get; set; }

    /// <summary>Asks for this installation's licence information. The licence server refuses every request here.</summary>
    /// <exception cref="UnauthorizedAccessException">The licence server refused the request.</exception>
    public Task<string> GetLicenseInformation() =>
        Task.FromException<string>(new UnauthorizedAccessException("The Campus licence manager refused the licence request."));

    /// <summary>The statistics workbook of the quarter, or null when there is none.</summary>
    public async Task<Stream?> GetStatisticsFile(int year, int quarter)
    {
        var path = Path.Combine(StatisticsFolder ?? string.Empty, $"Statistics_{year}_Q{quarter}.xlsx");
        return File.Exists(path) ? new MemoryStream(await File.ReadAllBytesAsync(path).ConfigureAwait(false)) : null;
    }
}
