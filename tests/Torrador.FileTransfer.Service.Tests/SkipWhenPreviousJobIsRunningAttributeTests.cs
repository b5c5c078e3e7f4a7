using Hangfire;
using Hangfire.InMemory;
using Hangfire.States;
using Hangfire.Storage;
using Torrador.FileTransfer.Service.Backend.Processor.Internal;

namespace Torrador.FileTransfer.Service.Tests;

public class SkipWhenPreviousJobIsRunningAttributeTests
{
    [Fact]
    public void Next_run_is_cancelled_while_the_previous_one_runs()
    {
        JobStorage.Current = new InMemoryStorage();
        var jobId = CleanUpProcessor.Register("0 2 * * *", "Tenant1");
        string? Running()
        {
            using var connection = JobStorage.Current.GetConnection();
            return ((JobStorageConnection)connection).GetValueFromHash($"recurring-job:{jobId}", "Running");
        }

        var first = RecurringJob.TriggerJob(jobId);
        Assert.NotNull(first);
        Assert.Equal("yes", Running());

        Assert.Null(RecurringJob.TriggerJob(jobId));

        new BackgroundJobClient().ChangeState(first, new SucceededState(null, 0, 0));
        Assert.Equal("no", Running());
        Assert.NotNull(RecurringJob.TriggerJob(jobId));
    }
}
