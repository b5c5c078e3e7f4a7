using System;

namespace Torrador.FileTransfer.Service.Backend.Processor
{
    /// <summary>
    /// Holds a five-field cron string (minute hour day month weekday) that is handed to Hangfire.
    /// </summary>
    public class CronInfo
    {
        public string CronExpression { get; set; }

        public CronInfo(string cronExpression)
        {
            CronExpression = cronExpression;
        }

        /// <summary>
        /// Converts a periodic recurrence interval to a cron expression.
        /// </summary>
        /// <param name="periodRecurrence">The periodic recurrence interval (minutes, hours or days).</param>
        /// <exception cref="ArgumentException">Thrown when the time span includes seconds.</exception>
        public static CronInfo ConvertFromPeriodRecurrence(TimeSpan periodRecurrence)
        {
            if (periodRecurrence.TotalHours >= 1)
            {
                if (periodRecurrence.Seconds != 0)
                {
                    throw new ArgumentException("Seconds not allowed when hours are specified.");
                }

                return new CronInfo(periodRecurrence.Days >= 1
                    ? $"{periodRecurrence.Minutes} {periodRecurrence.Hours} */{periodRecurrence.Days} * *"
                    : $"{periodRecurrence.Minutes} */{periodRecurrence.Hours} * * *");
            }

            // Because the test is > 1, a one-minute span skips the seconds check: 1m30s runs every
            // minute, while 2m30s throws.
            if (periodRecurrence.Minutes > 1)
            {
                if (periodRecurrence.Seconds != 0)
                {
                    throw new ArgumentException("Seconds not allowed when minutes are specified.");
                }

                return new CronInfo($"*/{periodRecurrence.Minutes} * * * *");
            }

            // Every span under two minutes, including zero and negative values, runs every minute.
            return new CronInfo("*/1 * * * *");
        }

        /// <summary>
        /// Converts a daily recurrence time to a cron expression.
        /// </summary>
        /// <param name="dailyRecurrence">The daily recurrence time span (hours and minutes only).</param>
        /// <exception cref="ArgumentException">Thrown when the time span includes seconds.</exception>
        public static CronInfo ConvertFromDailyRecurrence(TimeSpan dailyRecurrence)
        {
            if (dailyRecurrence.Seconds != 0)
            {
                throw new ArgumentException("Seconds not allowed for daily recurrence.");
            }

            // The Days component is ignored; 8h30 gives "30 8 * * *".
            return new CronInfo($"{dailyRecurrence.Minutes} {dailyRecurrence.Hours} * * *");
        }

        /// <summary>
        /// Takes a standard cron expression and returns the cron expression for it.
        /// </summary>
        /// <param name="cronExpression">The cron expression.</param>
        public static CronInfo ConvertFromCronExpression(string cronExpression)
        {
            // The expression is returned unchanged and is not validated.
            return new CronInfo(cronExpression);
        }
    }
}
