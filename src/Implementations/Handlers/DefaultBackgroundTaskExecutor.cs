/*
 * Runs every registered typed-data handler for one task. It reads the task's data as TData from
 * the repository and fails at once if none is found; otherwise it calls each handler in turn and
 * folds their results into one. A handler that throws is reported, logged and counted as Fail, so
 * the remaining handlers still run.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Tallenix.Libraries.CSharp.Logging.Extensions;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Handlers;

internal sealed class DefaultBackgroundTaskExecutor<TTask, TData> : IBackgroundTaskExecutor<TTask>
    where TTask : BackgroundTask where TData : BackgroundTaskData
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IEnumerable<IBackgroundTaskHandler<TTask, TData>> _handlers;
    private readonly IBackgroundTaskDataRepository<TTask> _repository;
    private readonly ILogger<DefaultBackgroundTaskExecutor<TTask, TData>> _logger;
    private readonly IBugReporter _reporter;

    private readonly string _tag = typeof(DefaultBackgroundTaskExecutor<TTask, TData>).GetTag();


    public DefaultBackgroundTaskExecutor(BackgroundProcessSettings<TTask> settings,
        IEnumerable<IBackgroundTaskHandler<TTask, TData>> handlers, IBackgroundTaskDataRepository<TTask> repository,
        ILogger<DefaultBackgroundTaskExecutor<TTask, TData>> logger, IBugReporter reporter)
    {
        _settings = settings;
        _handlers = handlers;
        _repository = repository;
        _logger = logger;
        _reporter = reporter;
    }

    async Task<BackgroundTaskProcessingResult> IBackgroundTaskExecutor<TTask>.ExecuteAsync(TTask task)
    {
        // The disposable returned by LogOperationDebug spans the whole execution, including the
        // handler loop.
        using var _ = _logger.LogOperationDebug("Executing background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {BackgroundTaskDataType}", _settings.TaskName, task.Uuid, typeof(TData).GetTag());

        var data = _repository.Get<TData>(task);
        // Without data for the task no handler is called and the whole run fails.
        if (data == null)
        {
            return BackgroundTaskProcessingResult.Fail;
        }

        // Folding starts from Success and combines each handler's result with the type's +
        // operator; with no handlers registered the result stays Success.
        var result = BackgroundTaskProcessingResult.Success;
        foreach (var handler in _handlers)
        {
            result += await ProcessAsync(task, data, handler);
        }

        return result;
    }

    private async Task<BackgroundTaskProcessingResult> ProcessAsync(
        TTask task, TData data, IBackgroundTaskHandler<TTask, TData> handler)
    {
        try
        {
            // Awaiting inside the try also catches faults raised after the handler's first await,
            // not only synchronous throws.
            return await handler.ProcessAsync(task, data);
        }
        catch (Exception exception)
        {
            await _reporter.ProcessExceptionAsync(_tag, exception,
                $"Fail process background task: {_settings.TaskName} #{task.Uuid} with {typeof(TData).GetTag()}.");

            _logger.LogError(exception,
                "Fail process background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {DataType}.",
                _settings.TaskName, task.Uuid, typeof(TData).GetTag());
        }

        return BackgroundTaskProcessingResult.Fail;
    }
}
