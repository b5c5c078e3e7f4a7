using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Torrador.Hangfire.Extensions;

namespace Torrador.FileTransfer.Service.Common.Dataflow.Utils;

/// <summary>
/// The files of the LE-portal dataflow: the JSON responses, and the documents in the LE document folder
/// (one subfolder per process), each written to a working folder first.
/// </summary>
public class LePortalDataflowFileManager
{
    private readonly string _leFolder;
    private readonly string _responsesPath;
    private readonly string _workingPath;
    private readonly ILogger _logger;
    private int _downloadedDocuments;

    public LePortalDataflowFileManager(string leFolder, string responsesPath, LePortalDataflowDbManager dbManager,
        PerformContext? context, ILogger logger)
    {
        _leFolder = leFolder;
        _responsesPath = responsesPath;
        _workingPath = Path.Combine(responsesPath, "download");
        _logger = logger;
    }

    /// <summary>The number of documents saved in this run.</summary>
    public int DownloadedDocuments => _downloadedDocuments;

    /// <summary>Creates an empty working folder.</summary>
    public Task Initialize(PerformContext? context)
    {
        DeleteWorkingFolder();
        Directory.CreateDirectory(_workingPath);
        return Task.CompletedTask;
    }

    /// <summary>Deletes the working folder.</summary>
    public Task Cleanup(PerformContext? context)
    {
        _logger.LogDebug(context?.BackgroundJob.Id, "Deleting working folder {WorkingPath}", _workingPath);
        DeleteWorkingFolder();
        return Task.CompletedTask;
    }

    /// <summary>Keeps the JSON response of the process in the responses folder.</summary>
    public Task SaveResponse(string vorgangsId, string json, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(Path.Combine(_responsesPath, Path.GetFileName(vorgangsId) + ".json"), json, cancellationToken);

    /// <summary>Whether the document of the process is in the LE document folder.</summary>
    public bool IsDownloaded(string vorgangsId, string dateiname) => File.Exists(DocumentPath(vorgangsId, dateiname));

    /// <summary>Saves the document of the process in the LE document folder.</summary>
    public async Task SaveDocument(string vorgangsId, string dateiname, byte[] content, CancellationToken cancellationToken)
    {
        var working = Path.Combine(_workingPath, Guid.NewGuid().ToString("N"));
        await File.WriteAllBytesAsync(working, content, cancellationToken).ConfigureAwait(false);
        var target = DocumentPath(vorgangsId, dateiname);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(working, target, true);
        Interlocked.Increment(ref _downloadedDocuments);
    }

    private string DocumentPath(string vorgangsId, string dateiname) =>
        Path.Combine(_leFolder, Path.GetFileName(vorgangsId), Path.GetFileName(dateiname));

    private void DeleteWorkingFolder()
    {
        if (Directory.Exists(_workingPath))
        {
            Directory.Delete(_workingPath, true);
        }
    }
}
