/*
 * Builds a generic host that runs a Hangfire server with in-memory storage, together with the
 * services the tenant jobs use. Main resolves JobStorage and TenantProcessor before the host
 * starts. It then logs the ids of the recurring jobs registered at that point and blocks until
 * shutdown.
 */
using Hangfire;
using Hangfire.InMemory;
using Hangfire.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Torrador.FileTransfer.Service.Backend.Processor;
using Torrador.FileTransfer.Service.Common;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Common.Manager;
using Torrador.FileTransfer.Service.Common.Services;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Service;
using Torrador.MDKM.Common.Service.Interfaces;
using Torrador.MDKM.Database;

namespace Torrador.FileTransfer.Service;

public static class Program
{
    public static void Main(string[] args)
    {
        // ContentRootPath is the executable's folder, so appsettings.json is read from there
        // whatever the working directory is.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        AddServices(builder.Services, builder.Configuration, Path.Combine(AppContext.BaseDirectory, "config", "MDKMConnections.json"));
        // The server takes jobs only from the queues that TenantProcessor declares.
        builder.Services.AddHangfireServer(options => options.Queues = TenantProcessor.AvailableQueues.ToArray());

        using var host = builder.Build();
        // This must come before JobStorage.Current is read below, which relies on the storage
        // resolved here.
        StartTenantProcessor(host.Services);
        host.Start();
        using (var connection = JobStorage.Current.GetConnection())
        {
            host.Services.GetRequiredService<ILogger<TenantProcessor>>()
                .LogInformation("Recurring jobs registered: {JobIds}", connection.GetRecurringJobs().Select(job => job.Id));
        }

        // Blocks until shutdown, after which the using declaration disposes the host.
        host.WaitForShutdown();
    }

    /// <summary>
    /// Registers everything the processors and TenantProcessor are built from.
    /// </summary>
    public static void AddServices(IServiceCollection services, IConfiguration configuration, string connectionFile)
    {
        services.AddLogging().AddSerilog(logger => logger.ReadFrom.Configuration(configuration).Enrich.FromLogContext().WriteTo.Console());
        // In-memory storage loses all jobs on restart, and they are registered again when
        // TenantProcessor is created at each start.
        services.AddHangfire(hangfire => hangfire.UseInMemoryStorage());
        // Each resolve binds a fresh WorkerConfiguration from the current configuration.
        services.AddTransient(_ => BindWorkerConfiguration(configuration));
        // One ConfigManager is shared by all consumers for the lifetime of the host.
        services.AddSingleton(_ => new ConfigManager(connectionFile));
        services.AddSingleton<IConfigurationMonitor>(_ => new ConfigurationMonitor(configuration, () => BindWorkerConfiguration(configuration)));
        services.AddSingleton<MessageHelper301>();
        services.AddTransient<IInkaQueueManager, InkaQueueManager>();
        services.AddTransient<IMbegQueueManager, MbegQueueManager>();
        services.AddTransient<IMdmCampusLicenseService, MdmCampusLicenseService>();
        // This static setting is assigned during registration, and it is null when the key is
        // absent.
        Torrador.CampusLicense.Manager.Client.MdmCampusLicenseManager.StatisticsFolder = configuration["CampusLicenseManager:StatisticsFolder"];
        services.AddScoped<IUploadService, UploadService>();
        // Registered as transient because SetCurrentTenant stores the connection string in the
        // instance, so each consumer gets its own tenant.
        services.AddTransient<MdmScopedDatabaseFactory>();
        services.AddTransient<MDKMAppDbContext>();
        services.AddSingleton<TenantProcessor>();
    }

    /// <summary>
    /// Sets the job storage, then creates TenantProcessor, which registers the recurring jobs.
    /// </summary>
    public static TenantProcessor StartTenantProcessor(IServiceProvider services)
    {
        services.GetRequiredService<JobStorage>();
        return services.GetRequiredService<TenantProcessor>();
    }

    /// <summary>
    /// Get returns null for a missing section, and the code then falls back to default settings.
    /// </summary>
    private static WorkerConfiguration BindWorkerConfiguration(IConfiguration configuration) =>
        configuration.GetSection(nameof(WorkerConfiguration)).Get<WorkerConfiguration>() ?? new WorkerConfiguration();
}
