/*
 * Runs every registered handler for one task that has no separate data, calling them one after
 * another and folding their results into one, starting from Success. A handler exception is
 * reported, logged and turned into Fail, so later handlers still run and the exception does not
 * reach the supervisor.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.Logging.Extensions;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Handlers;

internal sealed class DefaultBackgroundTaskExecutor<TTask> : IBackgroundTaskExecutor<TTask> where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IEnumerable<IBackgroundTaskHandler<TTask>> _handlers;
    private readonly ILogger<DefaultBackgroundTaskExecutor<TTask>> _logger;
    private readonly IBugReporter _reporter;

    private readonly string _tag = typeof(DefaultBackgroundTaskExecutor<TTask>).GetTag();


    public DefaultBackgroundTaskExecutor(BackgroundProcessSettings<TTask> settings,
        IEnumerable<IBackgroundTaskHandler<TTask>> handlers,
        ILogger<DefaultBackgroundTaskExecutor<TTask>> logger, IBugReporter reporter)
    {
        _settings = settings;
        _handlers = handlers;
        _logger = logger;
        _reporter = reporter;
    }

    async Task<BackgroundTaskProcessingResult> IBackgroundTaskExecutor<TTask>.ExecuteAsync(TTask task)
    {
        using var _ = _logger.LogOperationDebug("Executing background task: {BackgroundTaskName} #{BackgroundTaskUuid}",
            _settings.TaskName, task.Uuid);

        // With no handlers registered the loop does nothing and Success is returned.
        var result = BackgroundTaskProcessingResult.Success;
        foreach (var handler in _handlers)
        {
            result += await ProcessAsync(task, handler);
        }

        return result;
    }

    private async Task<BackgroundTaskProcessingResult> ProcessAsync(
        TTask task, IBackgroundTaskHandler<TTask> handler)
    {
        try
        {
            // Awaiting inside the try also catches faults raised after the handler's first await.
            return await handler.ProcessAsync(task);
        }
        catch (Exception exception)
        {
            await _reporter.ProcessExceptionAsync(_tag, exception,
                $"Fail process background task: {_settings.TaskName} #{task.Uuid}.");

            _logger.LogError(exception, "Fail process background task: {BackgroundTaskName} #{BackgroundTaskUuid}.",
                _settings.TaskName, task.Uuid);
        }

        // Reached only after a caught exception, because a completed handler returns from inside
        // the try.
        return BackgroundTaskProcessingResult.Fail;
    }
}
