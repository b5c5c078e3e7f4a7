// Stand-in for Torrador.MDKM.Common's configuration monitor: raises ConfigurationReloaded with a freshly bound configuration when the configuration changes.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Torrador.MDKM.Common.Service.Interfaces;

namespace Torrador.MDKM.Common.Service;

public class ConfigurationMonitor : IConfigurationMonitor
{
    public ConfigurationMonitor(IConfiguration configuration, Func<object> bind)
    {
        ChangeToken.OnChange(configuration.GetReloadToken, () =>
        {
            if (MonitoringEnabled)
            {
                ConfigurationReloaded?.Invoke(bind());
            }
        });
    }

    public bool MonitoringEnabled { get; set; }

    public event Action<object>? ConfigurationReloaded;
}
