/*
 * Checks how CronInfo turns period, daily and cron recurrences into five-field cron expressions,
 * and which times it refuses.
 */
using Torrador.FileTransfer.Service.Backend.Processor;

namespace Torrador.FileTransfer.Service.Tests;

public class CronInfoTests
{
    [Fact]
    public void Conversions_give_cron_expressions_and_refuse_seconds()
    {
        // A period becomes steps. 2h30 runs at minute 30 every 2 hours, 24h and 2d6h become a day
        // step at the leftover time, and 30 s rounds up to every minute.
        Assert.Equal("30 */2 * * *", CronInfo.ConvertFromPeriodRecurrence(new TimeSpan(2, 30, 0)).CronExpression);
        Assert.Equal("0 0 */1 * *", CronInfo.ConvertFromPeriodRecurrence(TimeSpan.FromHours(24)).CronExpression);
        Assert.Equal("0 6 */2 * *", CronInfo.ConvertFromPeriodRecurrence(new TimeSpan(2, 6, 0, 0)).CronExpression);
        Assert.Equal("*/15 * * * *", CronInfo.ConvertFromPeriodRecurrence(TimeSpan.FromMinutes(15)).CronExpression);
        Assert.Equal("*/1 * * * *", CronInfo.ConvertFromPeriodRecurrence(TimeSpan.FromSeconds(30)).CronExpression);
        Assert.Equal("30 6 * * *", CronInfo.ConvertFromDailyRecurrence(new TimeSpan(6, 30, 0)).CronExpression);
        Assert.Equal("10 * * * *", CronInfo.ConvertFromCronExpression("10 * * * *").CronExpression);

        // Seconds next to whole minutes or hours, as in 1h0m5s or 5m5s, are refused, and so are
        // any seconds in a daily time.
        Assert.Throws<ArgumentException>(() => CronInfo.ConvertFromPeriodRecurrence(new TimeSpan(1, 0, 5)));
        Assert.Throws<ArgumentException>(() => CronInfo.ConvertFromPeriodRecurrence(new TimeSpan(0, 5, 5)));
        Assert.Throws<ArgumentException>(() => CronInfo.ConvertFromDailyRecurrence(new TimeSpan(6, 30, 1)));
    }
}
