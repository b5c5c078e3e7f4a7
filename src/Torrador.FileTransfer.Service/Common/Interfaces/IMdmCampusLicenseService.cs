using Hangfire.Server;

namespace Torrador.FileTransfer.Service.Common.Interfaces;

/// <summary>
/// Keeps the licence information of the Campus licence manager.
/// </summary>
public interface IMdmCampusLicenseService
{
    Task UpdateLicenseInformationFromCampusManager(PerformContext? context);
}
