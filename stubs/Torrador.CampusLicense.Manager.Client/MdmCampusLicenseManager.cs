// Stand-in for the Campus licence manager client.
namespace Torrador.CampusLicense.Manager.Client;

public class MdmCampusLicenseManager
{
    public MdmCampusLicenseManager(string? proxyUrl, string? proxyUser, string? proxyPassword, bool useSystemProxy)
    {
    }

    public Task<Stream?> GetStatisticsFile(int year, int quarter) => throw new NotImplementedException();
}
