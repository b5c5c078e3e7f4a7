/*
 * Fetches the licence information once through a licence manager built from the worker's proxy
 * settings, then writes it into the program state of every connection that ConfigManager lists.
 * The fetch comes before any database is touched, so a refused request leaves each tenant's stored
 * state as it was. For each connection, a separate context removes the earlier rows under
 * StateName and adds one new row, and a single SaveChangesAsync sends both.
 */
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.CampusLicense.Manager.Client;
using Torrador.FileTransfer.Service.Common.Interfaces;
using Torrador.FileTransfer.Service.Configuration;
using Torrador.Hangfire.Extensions;
using Torrador.MDKM.Common.Config;
using Torrador.MDKM.Common.Helper;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;

namespace Torrador.FileTransfer.Service.Common.Services;

/// <summary>
/// Fetches the installation's licence information from the Campus licence manager and keeps it in each tenant's program state.
/// </summary>
public class MdmCampusLicenseService : IMdmCampusLicenseService
{
    /// <summary>The program state that holds the licence information.</summary>
    public const string StateName = "CampusLicenseInformation";

    /// <summary>
    /// Initializes a new instance of the <see cref="MdmCampusLicenseService"/> class.
    /// </summary>
    public MdmCampusLicenseService(WorkerConfiguration workerConfiguration, ConfigManager configManager, ILogger<MdmCampusLicenseService> logger)
    {
        WorkerConfiguration = workerConfiguration;
        ConfigManager = configManager;
        Logger = logger;
    }

    private WorkerConfiguration WorkerConfiguration { get; }

    private ConfigManager ConfigManager { get; }

    private ILogger Logger { get; }

    /// <inheritdoc />
    public async Task UpdateLicenseInformationFromCampusManager(PerformContext? context)
    {
        // A new licence manager is built on each run from the injected WorkerConfiguration, which
        // Program registers as transient.
        var licenseManager = new MdmCampusLicenseManager(WorkerConfiguration.ProxyUrl, WorkerConfiguration.ProxyUser, WorkerConfiguration.ProxyPassword, WorkerConfiguration.UseSystemProxy);
        string licenseInformation;
        try
        {
            // Exceptions other than UnauthorizedAccessException propagate to the caller, and again
            // no tenant has been written yet.
            licenseInformation = await licenseManager.GetLicenseInformation().ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.LogWarning(context?.BackgroundJob.Id, "Campus licence manager refused the licence request: {Reason}", ex.Message);
            // Returning here leaves every tenant's stored licence row unchanged.
            return;
        }

        ConfigManager.ReadConfigFile();
        foreach (var connection in ConfigManager.GetConnectionsLst())
        {
            // The context is disposed at the end of each iteration, so every tenant is written
            // through its own connection.
            await using var dbContext = new MDKMAppDbContext().AsAsyncDisposable(out var db).ConfigureAwait(false);
            db.InstanceConnectionString = DatabaseConnectionHelper.BuildConnectionString(connection);
            // Removing all rows under StateName first means a tenant keeps one current row instead
            // of piling up copies.
            db.tMdkProgramState.RemoveRange(db.tMdkProgramState.Where(s => s.PropertieName == StateName));
            db.tMdkProgramState.Add(new tMdkProgramState { PropertieName = StateName, Description = "Campus-Lizenz", StateValue = licenseInformation, StateDate = DateTime.Now });
            // If this save throws, the loop stops, and tenants later in the list keep their
            // previous state.
            await db.SaveChangesAsync().ConfigureAwait(false);
            Logger.LogInformation(context?.BackgroundJob.Id, "Campus licence information kept for tenant {ConnectionName}", connection.Name);
        }
    }
}
