/*
 * Tests that a recurring job cannot be triggered again while its previous run is still active. The
 * block is tracked as a "Running" field in Hangfire's recurring-job hash, set to "yes" or "no".
 * Each test installs a fresh InMemoryStorage so no state carries over.
 */
using Hangfire;
using Hangfire.InMemory;
using Hangfire.States;
using Hangfire.Storage;
using Torrador.FileTransfer.Service.Backend.Processor.Internal;
using Torrador.FileTransfer.Service.Backend.Processor.LePortal;
using Torrador.FileTransfer.Service.Common.FileModels;

namespace Torrador.FileTransfer.Service.Tests;

public class SkipWhenPreviousJobIsRunningAttributeTests
{
    [Fact]
    public void Next_run_is_cancelled_while_the_previous_one_runs()
    {
        JobStorage.Current = new InMemoryStorage();
        // The cron schedule is irrelevant here, because the job is only ever triggered by hand.
        var jobId = CleanUpProcessor.Register("0 2 * * *", "Tenant1");
        string? Running()
        {
            using var connection = JobStorage.Current.GetConnection();
            // GetValueFromHash sits on the JobStorageConnection class, hence the cast.
            return ((JobStorageConnection)connection).GetValueFromHash($"recurring-job:{jobId}", "Running");
        }

        var first = RecurringJob.TriggerJob(jobId);
        Assert.NotNull(first);
        Assert.Equal("yes", Running());

        // TriggerJob returns null when the run is cancelled.
        Assert.Null(RecurringJob.TriggerJob(jobId));

        // Moving the first run to Succeeded clears the flag and lets a new run start.
        new BackgroundJobClient().ChangeState(first, new SucceededState(null, 0, 0));
        Assert.Equal("no", Running());
        Assert.NotNull(RecurringJob.TriggerJob(jobId));
    }

    [Fact]
    public void LePortal_job_is_cancelled_while_another_group_of_its_tenant_runs()
    {
        JobStorage.Current = new InMemoryStorage();
        string Register(string tenant, string group) =>
            LePortalProcessor.Register("0 2 * * *", tenant, "260000001", group, group, $"{tenant}_260000001_{group}", new List<LePortalSearchRequest>(), "mdportal");

        // Group B of Tenant1 is blocked while group A runs, but Tenant2 is not.
        Assert.NotNull(RecurringJob.TriggerJob(Register("Tenant1", "A")));
        Assert.Null(RecurringJob.TriggerJob(Register("Tenant1", "B")));
        Assert.NotNull(RecurringJob.TriggerJob(Register("Tenant2", "A")));
    }
}
