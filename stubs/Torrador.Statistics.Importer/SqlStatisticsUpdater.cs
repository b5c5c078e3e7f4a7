// Stand-in for Torrador.Statistics.Importer: writes the first sheet of a Campus statistics workbook
// (a header row, then IK, hospital and audit rate per row) to tmdkStatistics.
using System.Globalization;
using System.Text;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torrador.MDKM.Database;
using Torrador.MDKM.Database.Tables;

namespace Torrador.Statistics.Importer;

public static class SqlStatisticsUpdater
{
    /// <summary>
    /// Writes the workbook's rows to tmdkStatistics for the quarter; rows the quarter already has are replaced when forced, else kept.
    /// </summary>
    public static async Task Execute(MDKMAppDbContext db, Stream stream, int year, int quarter, ILogger logger, bool force, CancellationToken cancellationToken)
    {
        var existing = db.tmdkStatistics.Where(s => s.Year == year && s.Quarter == quarter);
        if (await existing.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!force)
            {
                logger.LogInformation("Statistics of {Year} Q{Quarter} already exist", year, quarter);
                return;
            }

            await existing.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        reader.Read(); // header row
        while (reader.Read() && !cancellationToken.IsCancellationRequested)
        {
            var ik = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(ik))
            {
                continue;
            }

            db.tmdkStatistics.Add(new tmdkStatistics
            {
                Year = year,
                Quarter = quarter,
                Ik = ik.Trim(),
                Hospital = reader.FieldCount > 1 ? Convert.ToString(reader.GetValue(1), CultureInfo.CurrentCulture) : null,
                AuditRate = reader.FieldCount > 2 && reader.GetValue(2) is { } rate ? Convert.ToDecimal(rate, CultureInfo.CurrentCulture) : null
            });
        }

        var rows = await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("{Rows} statistics rows of {Year} Q{Quarter} written", rows, year, quarter);
    }
}
