using Hangfire.Server;
using Torrador.FileTransfer.Service.Common.Interfaces;

namespace Torrador.FileTransfer.Service.Common.Services;

public class MdmCampusLicenseService : IMdmCampusLicenseService
{
    public Task UpdateLicenseInformationFromCampusManager(PerformContext? context) => throw new NotImplementedException();
}
