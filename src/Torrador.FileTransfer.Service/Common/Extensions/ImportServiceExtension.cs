using Torrador.FileTransfer.Service.Configuration;

namespace Torrador.FileTransfer.Service.Common.Extensions;

/// <summary>
/// Defaults for a tenant whose import sections are missing.
/// </summary>
public static class ImportServiceExtension
{
    public static Import301Config CreateImport301ConfigForTenant(string tenantName) => new() { Activated = false };

    public static Import21Config CreateImport21ConfigForTenant(string tenantName) => new() { Activated = false };
}
