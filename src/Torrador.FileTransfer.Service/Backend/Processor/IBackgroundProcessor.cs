using Hangfire.Server;

namespace Torrador.FileTransfer.Service.Backend.Processor;

/// <summary>
/// A background processor that runs as a recurring job per tenant.
/// </summary>
public interface IBackgroundProcessor
{
    Task Execute(PerformContext context, string tenantName, CancellationToken cancellationToken);
}
