using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Configuration;

namespace Torrador.FileTransfer.Service.Common.Interfaces;

/// <summary>
/// Uploads the tenant's documents that wait for their upload to the LE portal.
/// </summary>
public interface IUploadService : IDisposable
{
    /// <summary>Uploads the waiting documents of the tenant and marks each uploaded.</summary>
    Task Execute(PerformContext? context, WorkerConfiguration workerConfiguration, string connectionString, string tenantName,
        ILogger logger, CancellationToken cancellationToken);
}
