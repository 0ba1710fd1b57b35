/*
 * Runs one background task through every registered accessor-based handler for the data type
 * TData. ExecuteAsync asks the repository for one data accessor for the task, then awaits each
 * handler in turn with that shared accessor and folds their results together with the + operator.
 * ProcessAsync wraps each handler call: an exception is sent to the bug reporter and logged, and
 * that handler counts as Fail, so the remaining handlers still run.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;
using Tallenix.Libraries.CSharp.Logging.Extensions;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Handlers;

internal sealed class DefaultBackgroundTaskWithAccessorExecutor<TTask, TData> : IBackgroundTaskExecutor<TTask>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IEnumerable<IBackgroundTaskWithAccessorHandler<TTask, TData>> _handlers;
    private readonly IBackgroundTaskDataRepository<TTask> _repository;
    private readonly ILogger<DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>> _logger;
    private readonly IBugReporter _reporter;

    /// <summary>
    /// Tag of this closed generic type, passed to the bug reporter so exceptions can be traced to
    /// this executor.
    /// </summary>
    private readonly string _tag = typeof(DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>).GetTag();

    public DefaultBackgroundTaskWithAccessorExecutor(
        BackgroundProcessSettings<TTask> settings,
        IEnumerable<IBackgroundTaskWithAccessorHandler<TTask, TData>> handlers,
        IBackgroundTaskDataRepository<TTask> repository,
        ILogger<DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>> logger, 
        IBugReporter reporter)
    {
        _settings = settings;
        _handlers = handlers;
        _repository = repository;
        _logger = logger;
        _reporter = reporter;
    }

    /// <summary>
    /// Starts from Success, so a task with no registered handlers ends as Success.
    /// </summary>
    async Task<BackgroundTaskProcessingResult> IBackgroundTaskExecutor<TTask>.ExecuteAsync(TTask task)
    {
        var result = BackgroundTaskProcessingResult.Success;
        // The scope is disposed when the method returns, so the logged operation spans every
        // handler run.
        using var _ = _logger.LogOperationDebug(
            "Executing background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {BackgroundTaskDataType}",
            _settings.TaskName,
            task.Uuid,
            typeof(TData).GetTag());

        // Built once, before the loop, so every handler works through the same accessor instance.
        var accessor = _repository.BuildAccessor<TData>(task);

        // Handlers run one after another in enumeration order, never concurrently.
        foreach (var handler in _handlers)
        {
            result += await ProcessAsync(task, accessor, handler);
        }
        return result;
    }

    private async Task<BackgroundTaskProcessingResult> ProcessAsync(
        TTask task,
        IBackgroundTaskDataAccessor<TData> accessor,
        IBackgroundTaskWithAccessorHandler<TTask, TData> handler)
    {
        try
        {
            return await handler.ProcessAsync(task, accessor);
        }
        catch (Exception exception)
        {
            // The reporter is awaited before the log call, so an exception it throws escapes and
            // skips the error log.
            await _reporter.ProcessExceptionAsync(
                _tag,
                exception,
                $"Fail process background task: {_settings.TaskName} #{task.Uuid} with {typeof(TData).GetTag()}.");
            _logger.LogError(exception,
                "Fail process background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {DataType}.",
                _settings.TaskName,
                task.Uuid,
                typeof(TData).GetTag());
        }
        // Reached only after a caught exception, because the try block returns directly.
        return BackgroundTaskProcessingResult.Fail;
    }
}
