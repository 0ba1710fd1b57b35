/*
 * Runs tasks that carry typed data. It loads TData from the data repository by the task's Uuid,
 * which the supervisor fills before execution. If no data is found, the task fails before any
 * handler runs. Otherwise every injected handler receives the task and data in turn, and their
 * results are summed starting from Success. A handler exception is reported to the bug reporter,
 * logged, and counted as Fail for that handler.
 */
namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Executors;

using Abstractions.Executors;
using Abstractions.Handlers;
using Abstractions.Models;
using Abstractions.Repositories;
using Tallenix.Libraries.CSharp.Logging.Tools;
using Tallenix.Libraries.CSharp.Logging.Tools.Delegates;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

internal sealed class DefaultBackgroundTaskExecutor<TTask, TData> : IBackgroundTaskExecutor<TTask>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    /// <summary>
    /// Tag under which handler exceptions are sent to the bug reporter.
    /// </summary>
    private readonly string _tag = typeof(DefaultBackgroundTaskExecutor<TTask, TData>).GetTag();
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IEnumerable<IBackgroundTaskHandler<TTask, TData>> _handlers;
    private readonly IBackgroundTaskDataRepository<TTask> _repository;
    private readonly IBugReporter _reporter;
    private readonly ILogger<DefaultBackgroundTaskExecutor<TTask, TData>> _logger;
    private readonly Logger _w;
    private readonly Logger _t;

    public DefaultBackgroundTaskExecutor(
        BackgroundProcessSettings<TTask> settings,
        IEnumerable<IBackgroundTaskHandler<TTask, TData>> handlers,
        IBackgroundTaskDataRepository<TTask> repository,
        IBugReporter reporter,
        ILogger<DefaultBackgroundTaskExecutor<TTask, TData>> logger)
    {
        _settings = settings;
        _handlers = handlers;
        _repository = repository;
        _reporter = reporter;
        _logger = logger;
        this._w = logger.WarningDelegate();
        this._t = logger.TraceDelegate();
    }

    async Task<BackgroundTaskResultContainer>
        IBackgroundTaskExecutor<TTask>.ExecuteAsync(TTask task)
    {
        using var _ = _logger.LogOperationDebug(
            "Executing background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {BackgroundTaskDataType}",
            this._settings.TaskName,
            task.Uuid,
            typeof(TData).GetTag());

        _t("Getting data for task.");
        // The repository deserializes the stored JSON into TData. It yields null when no data was
        // pushed for this Uuid or the stored value is null.
        var data = this._repository.Get<TData>(task);

        if (data is null)
        {
            _w("Not found data for task #{BackgroundTaskUuid}.", task.Uuid);
            // Missing data fails the task without calling handlers. The supervisor's fail policy
            // then decides whether it is retried.
            return BackgroundTaskResultContainer.Fail;
        }

        _t("Processing task to handlers.");
        // With an empty handler list the loop never runs and the task succeeds, unlike a
        // missing-data case.
        var result = BackgroundTaskResultContainer.Success;
        foreach (var handler in this._handlers)
        {
            result += await ProcessAsync(task, data, handler);
        }

        return result;
    }

    private async Task<BackgroundTaskResultContainer> ProcessAsync(
        TTask task,
        TData data,
        IBackgroundTaskHandler<TTask, TData> handler)
    {
        try
        {
            // Any exception from the handler is caught below and becomes Fail, so the remaining
            // handlers still run.
            return await handler.ProcessAsync(task, data);
        }
        catch (Exception exception)
        {
            await _reporter.ProcessExceptionAsync(
                _tag,
                exception,
                info: $"Fail process background task: {this._settings.TaskName} #{task.Uuid} with {typeof(TData).GetTag()}.");

            this._logger.LogError(
                exception: exception,
                message: "Fail process background task: {BackgroundTaskName} #{BackgroundTaskUuid} with {DataType}.",
                args: new object[] { _settings.TaskName, task.Uuid, typeof(TData).GetTag() });
        }

        return BackgroundTaskResultContainer.Fail;
    }
}
