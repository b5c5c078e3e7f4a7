// Stand-in for Torrador.Statistics.Importer.
using Microsoft.Extensions.Logging;
using Torrador.MDKM.Database;

namespace Torrador.Statistics.Importer;

public static class SqlStatisticsUpdater
{
    public static Task Execute(MDKMAppDbContext db, Stream stream, int year, int quarter, ILogger logger, bool force, CancellationToken cancellationToken) => throw new NotImplementedException();
}
