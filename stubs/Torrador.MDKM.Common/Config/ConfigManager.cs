// Stand-in for Torrador.MDKM.Common's ConfigManager: reads the MDKM connection file (JSON, a list of connections).
using System.Text.Json;

namespace Torrador.MDKM.Common.Config;

/// <summary>One MDKM tenant: a database connection.</summary>
public class Connection
{
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>Reads the MDKM connection file and serves its connections.</summary>
public class ConfigManager
{
    private readonly string _path;
    private List<Connection> _connections = new();

    public ConfigManager(string path)
    {
        _path = path;
        ReadConfigFile();
    }

    public string? ActualConnectionName { get; set; }

    public Connection? DefaultConnection => _connections.FirstOrDefault();

    public void ReadConfigFile()
    {
        _connections = JsonSerializer.Deserialize<List<Connection>>(File.ReadAllText(_path)) ?? new();
    }

    public List<Connection> GetConnectionsLst() => _connections;

    public Connection? GetConnection(string name) => _connections.FirstOrDefault(c => c.Name == name);
}
