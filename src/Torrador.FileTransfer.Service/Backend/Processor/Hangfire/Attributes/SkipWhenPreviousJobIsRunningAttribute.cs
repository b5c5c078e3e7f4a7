/*
 * Hangfire filter that skips creating a recurring job's next run while an earlier run is still
 * marked running. Each recurring job's hash has a "Running" field. OnStateApplied sets it to "yes"
 * when a run is enqueued and to "no" when the run finishes or fails. OnCreating reads the field
 * and cancels creation. For LePortalProcessor jobs it first copies the processor name and tenant
 * into job parameters. It also cancels when any other recurring job whose id starts with
 * "processor_tenant" is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using Torrador.FileTransfer.Service.Backend.Processor.LePortal;

namespace Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;

public class SkipWhenPreviousJobIsRunningAttribute : JobFilterAttribute, IClientFilter, IApplyStateFilter
{
    public void OnCreating(CreatingContext context)
    {
        // Hashes and the recurring job list need a JobStorageConnection, so other storages get no
        // filtering.
        if (context.Connection is not JobStorageConnection connection)
        {
            return;
        }
        if (context.Job.Type == typeof(LePortalProcessor))
        {
            context.SetJobParameter("ProcessorName", context.Job.Args[1]);
            context.SetJobParameter("Tenant", context.Job.Args[6]);
        }
        // One-off jobs have no RecurringJobId and are never skipped.
        if (!context.Parameters.TryGetValue("RecurringJobId", out var recurringId))
        {
            return;
        }
        var recurringJobId = recurringId as string;
        if (string.IsNullOrWhiteSpace(recurringJobId))
        {
            return;
        }
        var recurringJobState = connection.GetValueFromHash($"recurring-job:{recurringJobId}", "Running");
        // A missing field reads as null, which counts as not running.
        if ("yes".Equals(recurringJobState, StringComparison.OrdinalIgnoreCase))
        {
            context.Canceled = true;
            return;
        }

        // If neither parameter is set, the prefix becomes "_". Example: "Upload" and "acme" give
        // the prefix "Upload_acme".
        var tenantName = context.Parameters.TryGetValue("Tenant", out var tenant) ? tenant as string ?? string.Empty : string.Empty;
        var processorName = context.Parameters.TryGetValue("ProcessorName", out var processor) ? processor as string ?? string.Empty : string.Empty;
        var currentExecutionName = $"{processorName}_{tenantName}";
        // Evaluated lazily, so Any stops reading hashes at the first running match.
        var runningRecurringJobs = connection.GetRecurringJobs().Where(j => j.Id != recurringJobId && j.Id.StartsWith(currentExecutionName)).Select(job => connection.GetValueFromHash($"recurring-job:{job.Id}", "Running"));
        if (!runningRecurringJobs.Any(runningState => "yes".Equals(runningState, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        context.Canceled = true;
    }

    public void OnCreated(CreatedContext filterContext)
    {
    }

    public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
        if (context.NewState is EnqueuedState)
        {
            // Job parameters are stored serialized, so the id is deserialized before use.
            var recurringJobId = SerializationHelper.Deserialize<string>(context.Connection.GetJobParameter(context.BackgroundJob.Id, "RecurringJobId"));
            if (string.IsNullOrWhiteSpace(recurringJobId))
            {
                return;
            }

            // Writing through the state transaction commits the flag together with the Enqueued
            // state.
            transaction.SetRangeInHash($"recurring-job:{recurringJobId}", new KeyValuePair<string, string>[] { new("Running", "yes") });
        }
        else if (context.NewState.IsFinal || context.NewState is FailedState)
        {
            // FailedState is not final in Hangfire, so it is tested on its own to clear the flag
            // after a failure.
            var recurringJobId = SerializationHelper.Deserialize<string>(context.Connection.GetJobParameter(context.BackgroundJob.Id, "RecurringJobId"));
            if (string.IsNullOrWhiteSpace(recurringJobId))
            {
                return;
            }

            transaction.SetRangeInHash($"recurring-job:{recurringJobId}", new KeyValuePair<string, string>[] { new("Running", "no") });
        }
    }

    public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
    {
    }
}
