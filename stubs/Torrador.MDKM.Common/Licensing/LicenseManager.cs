// Stand-in for Torrador.MDKM.Common's LicenseManager: no licence is given here, so FIBU is never licensed.
namespace Torrador.MDKM.Common.Licensing;

public sealed class LicenseManager
{
    public static LicenseManager Instance { get; } = new();

    private LicenseManager()
    {
    }

    public bool FIBULicensed => false;
}
