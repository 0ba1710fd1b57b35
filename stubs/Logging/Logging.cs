// Stand-in for the Tallenix Logging library, which no registry serves: the logger delegates and
// the operation scope that the background tasks call.
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.Logging.Tools.Delegates
{
    public delegate void Logger(string? message, params object?[] args);

    public static class LoggerDelegates
    {
        public static Logger ErrorDelegate(this ILogger logger) => (message, args) => logger.LogError(message, args);

        public static Logger WarningDelegate(this ILogger logger) => (message, args) => logger.LogWarning(message, args);

        public static Logger DebugDelegate(this ILogger logger) => (message, args) => logger.LogDebug(message, args);

        public static Logger TraceDelegate(this ILogger logger) => (message, args) => logger.LogTrace(message, args);
    }
}

namespace Tallenix.Libraries.CSharp.Logging.Tools
{
    public static class OperationLogging
    {
        /// <summary>
        /// Logs the operation's start now and its end when the result is disposed.
        /// </summary>
        public static IDisposable LogOperationDebug(this ILogger logger, string message, params object?[] args)
        {
            logger.LogDebug("Start: " + message, args);
            return new Operation(() => logger.LogDebug("End: " + message, args));
        }

        private sealed class Operation : IDisposable
        {
            private readonly Action _end;

            public Operation(Action end) => _end = end;

            void IDisposable.Dispose() => _end();
        }
    }
}
