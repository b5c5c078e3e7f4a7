// Stand-in for Torrador.Hangfire.Extensions: logging with the Hangfire job id first, kept as a scoped "JobId" property.
using Microsoft.Extensions.Logging;

namespace Torrador.Hangfire.Extensions;

public static class ILoggerExtensions
{
    public static void LogTrace(this ILogger logger, string? jobId, string message, params object?[] args) => Log(logger, LogLevel.Trace, jobId, null, message, args);

    public static void LogTrace(this ILogger logger, string? jobId, Exception? exception, string message, params object?[] args) => Log(logger, LogLevel.Trace, jobId, exception, message, args);

    public static void LogDebug(this ILogger logger, string? jobId, string message, params object?[] args) => Log(logger, LogLevel.Debug, jobId, null, message, args);

    public static void LogDebug(this ILogger logger, string? jobId, Exception? exception, string message, params object?[] args) => Log(logger, LogLevel.Debug, jobId, exception, message, args);

    public static void LogInformation(this ILogger logger, string? jobId, string message, params object?[] args) => Log(logger, LogLevel.Information, jobId, null, message, args);

    public static void LogInformation(this ILogger logger, string? jobId, Exception? exception, string message, params object?[] args) => Log(logger, LogLevel.Information, jobId, exception, message, args);

    public static void LogWarning(this ILogger logger, string? jobId, string message, params object?[] args) => Log(logger, LogLevel.Warning, jobId, null, message, args);

    public static void LogWarning(this ILogger logger, string? jobId, Exception? exception, string message, params object?[] args) => Log(logger, LogLevel.Warning, jobId, exception, message, args);

    public static void LogError(this ILogger logger, string? jobId, string message, params object?[] args) => Log(logger, LogLevel.Error, jobId, null, message, args);

    public static void LogError(this ILogger logger, string? jobId, Exception? exception, string message, params object?[] args) => Log(logger, LogLevel.Error, jobId, exception, message, args);

    public static void LogCritical(this ILogger logger, string? jobId, string message, params object?[] args) => Log(logger, LogLevel.Critical, jobId, null, message, args);

    public static void LogCritical(this ILogger logger, string? jobId, Exception? exception, string message, params object?[] args) => Log(logger, LogLevel.Critical, jobId, exception, message, args);

    private static void Log(ILogger logger, LogLevel level, string? jobId, Exception? exception, string message, object?[] args)
    {
        using (logger.BeginScope(new Dictionary<string, object?> { ["JobId"] = jobId }))
        {
            logger.Log(level, exception, message, args);
        }
    }
}
