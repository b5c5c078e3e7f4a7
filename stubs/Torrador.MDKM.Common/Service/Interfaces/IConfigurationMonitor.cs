// Stand-in for Torrador.MDKM.Common's IConfigurationMonitor.
namespace Torrador.MDKM.Common.Service.Interfaces;

public interface IConfigurationMonitor
{
    bool MonitoringEnabled { get; set; }

    event Action<object>? ConfigurationReloaded;
}
