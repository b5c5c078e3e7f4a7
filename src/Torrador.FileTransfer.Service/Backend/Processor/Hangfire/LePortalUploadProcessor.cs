/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace Torrador.FileTransfer.Service.Backend.Processor.Hangfire;

public class LePortalUploadProcessor
{
    public LePortalUploadProcessor()
    {
    }
}
