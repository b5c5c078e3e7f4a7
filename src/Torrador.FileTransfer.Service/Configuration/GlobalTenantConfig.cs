namespace Torrador.FileTransfer.Service.Configuration;

/// <summary>
/// The settings of one MDKM tenant (a database connection).
/// </summary>
public class GlobalTenantConfig
{
    public Import301Config? ImportService301 { get; set; }

    public Import21Config? ImportService21 { get; set; }

    public bool UseAmondisForFibu { get; set; }

    public AmondisConfig? Amondis { get; set; }

    /// <summary>The hospitals of this tenant with their LE-portal credentials.</summary>
    public List<TenantConfig> Tenants { get; set; } = new();

    public SapConfig? SapConfig { get; set; }
}

/// <summary>
/// A hospital of a tenant, by its IK, with its LE-portal client credentials.
/// </summary>
public class TenantConfig
{
    public string Ik { get; set; } = string.Empty;

    public string? HelicClientId { get; set; }

    public string? HelicClientSecret { get; set; }
}

/// <summary>
/// The user that opens the import folders when they lie on a network share.
/// </summary>
public class NetworkUserConfig
{
    public string Username { get; set; } = string.Empty;

    /// <summary>Encrypted with SimpleAes.</summary>
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// The §301 import.
/// </summary>
public class Import301Config
{
    public bool Activated { get; set; }

    public TimeSpan PollingInterval { get; set; } = TimeSpan.FromMinutes(5);

    public string SourceKH { get; set; } = string.Empty;

    public string SourceKK { get; set; } = string.Empty;

    public string Target { get; set; } = string.Empty;

    /// <summary>The folder that INKA messages are written to.</summary>
    public string? Send { get; set; }

    public string? PathExe { get; set; }

    public string? IncludePattern { get; set; }

    public string? ExcludePattern { get; set; }

    public ConfigDateTime StartDate { get; set; } = new();

    public ConfigDateTime EndDate { get; set; } = new();

    public NetworkUserConfig NetworkUser { get; set; } = new();
}

/// <summary>
/// The §21 import.
/// </summary>
public class Import21Config
{
    public bool Activated { get; set; }

    public TimeSpan PollingInterval { get; set; } = TimeSpan.FromMinutes(5);

    public string Source { get; set; } = string.Empty;

    public string Target { get; set; } = string.Empty;

    public string? PathExe { get; set; }

    public string IncludePattern { get; set; } = "*";

    public NetworkUserConfig NetworkUser { get; set; } = new();
}

/// <summary>
/// The Amondis receivables import.
/// </summary>
public class AmondisConfig
{
    public TimeSpan Interval { get; set; } = TimeSpan.FromHours(1);

    public string ImportPath { get; set; } = string.Empty;
}

public enum SapMode
{
    Off,
    On
}

/// <summary>
/// The SAP endpoint that INKA messages are sent to when the mode is on.
/// </summary>
public class SapConfig
{
    public SapMode Mode { get; set; }

    public string? Tenant { get; set; }

    public string? Institution { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public string? InkaEndpointUrl { get; set; }
}
