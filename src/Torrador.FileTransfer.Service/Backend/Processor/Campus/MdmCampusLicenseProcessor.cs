/*
 * Hangfire job that runs, per tenant, the campus license update through the injected license
 * service. The skip attribute on Execute keeps a run from being created while an earlier run of
 * the same recurring job is still marked running. A failure is logged with the job id and then
 * rethrown, so Hangfire records the run as failed.
 */
using Torrador.FileTransfer.Service.Backend.Processor.Hangfire.Attributes;
using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.FileTransfer.Service.Common;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Serilog.Context;

namespace Torrador.FileTransfer.Service.Backend.Processor.Campus
{

    public class MdmCampusLicenseProcessor : BaseBackgroundProcessor<MdmCampusLicenseProcessor>
    {

        /// <summary>
        /// Stays null when the parameterless constructor is used, so Execute then does nothing.
        /// </summary>
        private IMdmCampusLicenseService MdmCampusLicenseService { get; }

        public MdmCampusLicenseProcessor(IServiceProvider serviceProvider, WorkerConfiguration workerConfiguration, ConfigManager configManager, IMdmCampusLicenseService mdmCampusLicenseService, ILogger<MdmCampusLicenseProcessor> logger)
            : base(serviceProvider, workerConfiguration, configManager, logger)
        {
            MdmCampusLicenseService = mdmCampusLicenseService;
        }

        public MdmCampusLicenseProcessor()
        {
        }

        /// <summary>
        /// Passes only the polling interval on to the base class registration and returns its
        /// result.
        /// </summary>
        public static string Register(TimeSpan pollingInterval) => RegisterGlobalJob(pollingInterval);

        [SkipWhenPreviousJobIsRunning]
        public override async Task Execute(PerformContext context, string tenantName,
            CancellationToken cancellationToken)
        {
            // Example: tenant "acme" gives the thread name "MdmCampusLicenseProcessor_acme".
            Thread.CurrentThread.Name = $"{nameof(MdmCampusLicenseProcessor)}_{tenantName}";
            // Every log entry written inside this block carries the tenant as the "Instance"
            // property until the using block disposes it.
            using (LogContext.PushProperty("Instance", tenantName))
                try
                {
                    if (MdmCampusLicenseService != null)
                    {
                        await MdmCampusLicenseService.UpdateLicenseInformationFromCampusManager(context).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(context?.BackgroundJob.Id, e, "MdmCampusLicenseProcessor::Execute exit because of an error");
                    // Rethrowing keeps the original stack trace and marks the Hangfire job as
                    // failed.
                    throw;
                }
        }

    }
}
