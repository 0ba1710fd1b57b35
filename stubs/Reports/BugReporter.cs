// Stand-in for the Cyvatra bug-report service, which is not rebuilt here: LoggingBugReporter
// writes each report to the log.
using Microsoft.Extensions.Logging;

namespace Cyvatra.Libraries.CSharp.Abstractions.Reports;

public interface IBugReporter
{
    Task ProcessExceptionAsync(string tag, Exception exception, string info);
}

public sealed class LoggingBugReporter : IBugReporter
{
    private readonly ILogger<LoggingBugReporter> _logger;

    public LoggingBugReporter(ILogger<LoggingBugReporter> logger) => _logger = logger;

    Task IBugReporter.ProcessExceptionAsync(string tag, Exception exception, string info)
    {
        _logger.LogError(exception, "Bug report from {Tag}: {Info}", tag, info);
        return Task.CompletedTask;
    }
}
