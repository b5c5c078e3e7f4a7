/*
 * Builds the service as Program does, from the shipped appsettings.json plus a temporary
 * connection file naming Tenant1. It starts the tenant processor and checks which recurring jobs
 * it registers. It then changes settings and reloads the configuration to check that jobs are
 * removed while others stay. Registration happens asynchronously, so every check polls Hangfire's
 * job list through WaitForJobs.
 */
using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Torrador.FileTransfer.Service.Backend.Processor;

namespace Torrador.FileTransfer.Service.Tests;

public class TenantProcessorTests
{
    [Fact]
    public async Task Registers_the_activated_jobs_of_the_sample_configuration_and_follows_reloads_also_without_search_requests()
    {
        var root = Directory.CreateTempSubdirectory("sample").FullName;
        var connectionFile = Path.Combine(root, "connections.json");
        File.WriteAllText(connectionFile, JsonSerializer.Serialize(new[] { new { Name = "Tenant1", Database = Path.Combine(root, "mdkm.db") } }));
        // The in-memory source is added last, so its temp folder and portal path override
        // appsettings.json.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?> { ["WorkerConfiguration:TempDirectory"] = root, ["WorkerConfiguration:MdkPortalUrl"] = root })
            .Build();
        var services = new ServiceCollection();
        Program.AddServices(services, configuration, connectionFile);
        await using var provider = services.BuildServiceProvider();

        using var tenantProcessor = Program.StartTenantProcessor(provider);

        string[] expected =
        [
            "Import301Processor_Tenant1", "ImportArchivProcessor_Tenant1", "Import21Processor_Tenant1", "InkaQueueProcessor_Tenant1", "MbegQueueProcessor_Tenant1",
            "InkaRequeuerProcessor_Tenant1", "LePortalUploadProcessor_Tenant1", "CleanUpProcessor_Tenant1",
            "MdmStatisticsUpdaterProcessor_Global", "MdmCampusLicenseProcessor_Global"
        ];
        var jobs = await WaitForJobs(ids => expected.All(ids.Contains));
        // Superset fails if any registered job is not on the list. The AmondisProcessor check
        // names one job that must stay unregistered.
        Assert.Superset(expected.ToHashSet(), jobs.ToHashSet());
        Assert.DoesNotContain(jobs, id => id.StartsWith("AmondisProcessor"));

        var shipped = TenantProcessor.LePortalSearchRequestsXmlFilePath;
        // The static path is pointed at a file that does not exist, so the reload runs without
        // search requests. The finally block restores it, because it is shared by later tests.
        TenantProcessor.LePortalSearchRequestsXmlFilePath = Path.Combine(root, "LePortalSearchRequests.xml"); // absent
        try
        {
            // Setting the key writes into the configuration providers, and Reload fires the change
            // token the processor follows. Only Import21 is expected to disappear.
            configuration["WorkerConfiguration:GlobalTenantConfigs:Tenant1:ImportService21:Activated"] = "false";
            configuration.Reload();
            jobs = await WaitForJobs(ids => !ids.Contains("Import21Processor_Tenant1") && ids.Contains("Import301Processor_Tenant1"));
            Assert.DoesNotContain("Import21Processor_Tenant1", jobs);
            Assert.Contains("Import301Processor_Tenant1", jobs);
        }
        finally
        {
            TenantProcessor.LePortalSearchRequestsXmlFilePath = shipped;
        }

        // Disabling the MDK worker is expected to drop the LePortal upload job but keep the
        // imports.
        configuration["WorkerConfiguration:DisableMDKWorker"] = "true";
        configuration.Reload();
        jobs = await WaitForJobs(ids => !ids.Contains("LePortalUploadProcessor_Tenant1") && ids.Contains("Import301Processor_Tenant1"));
        Assert.DoesNotContain("LePortalUploadProcessor_Tenant1", jobs);
        Assert.Contains("Import301Processor_Tenant1", jobs);
    }

    /// <summary>
    /// Polls every 100 ms, 101 times at most (about 10 s). It returns the ids even when done never
    /// holds, so the caller's asserts fail with the real list.
    /// </summary>
    private static async Task<List<string>> WaitForJobs(Func<List<string>, bool> done)
    {
        for (var i = 0; ; i++)
        {
            // A new connection for each poll reads the current job set.
            using var connection = JobStorage.Current.GetConnection();
            var ids = connection.GetRecurringJobs().Select(job => job.Id).ToList();
            if (done(ids) || i == 100)
            {
                return ids;
            }

            await Task.Delay(100);
        }
    }
}
