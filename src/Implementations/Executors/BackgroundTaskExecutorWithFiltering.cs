/*
 * Base executor that runs a task through each injected handler the subclass's NeedHandle accepts,
 * awaiting them one after another. Results are combined with the result type's + operator,
 * starting from Success. A handler that throws is reported to the bug reporter and logged, and
 * counts as Fail for that handler only, so later handlers still run. When no handler is accepted,
 * the task returns NoHandlersResult. DefaultBackgroundTaskExecutor<TTask> accepts every handler.
 */
namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Executors;

using Abstractions.Executors;
using Abstractions.Handlers;
using Abstractions.Models;
using Tallenix.Libraries.CSharp.Logging.Tools;
using Tallenix.Libraries.CSharp.Logging.Tools.Delegates;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

public abstract class BackgroundTaskExecutorWithFiltering<TTask, THandler> : IBackgroundTaskExecutor<TTask>
    where TTask : BackgroundTask
    where THandler : IBackgroundTaskHandler<TTask>
{
    protected abstract bool NeedHandle(TTask task, THandler handler);

    /// <summary>
    /// The tag comes from DefaultBackgroundTaskExecutor&lt;TTask&gt;, not the runtime subclass, so
    /// every derived executor reports exceptions under the same tag.
    /// </summary>
    private readonly string _tag = typeof(DefaultBackgroundTaskExecutor<TTask>).GetTag();
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IEnumerable<THandler> _handlers;
    private readonly IBugReporter _reporter;
    private readonly ILogger _logger;
    private readonly Logger _w;
    private readonly Logger _t;

    public BackgroundTaskExecutorWithFiltering(
        BackgroundProcessSettings<TTask> settings,
        IEnumerable<THandler> handlers,
        IBugReporter reporter,
        ILogger logger)
    {
        _settings = settings;
        _handlers = handlers;
        _reporter = reporter;
        _logger = logger;
        this._w = logger.WarningDelegate();
        this._t = logger.TraceDelegate();
    }

    /// <summary>
    /// Virtual hook for the no-handler case. The default Success means a task nobody handles is not
    /// retried or failed.
    /// </summary>
    protected virtual BackgroundTaskResultContainer NoHandlersResult
        => BackgroundTaskResultContainer.Success;

    async Task<BackgroundTaskResultContainer>
        IBackgroundTaskExecutor<TTask>.ExecuteAsync(TTask task)
    {
        // The using scope ends when the method returns, so the logged operation spans filtering
        // and every handler call.
        using var _ = _logger.LogOperationDebug(
            "Executing background task: {BackgroundTaskName} #{BackgroundTaskUuid}",
            this._settings.TaskName,
            task.Uuid);

        var result = BackgroundTaskResultContainer.Success;

        _t("Filtering handlers.");
        // Where is deferred, so NeedHandle is evaluated again each time the filtered sequence is
        // enumerated, including by the foreach below.
        var handlers = this._handlers.Where(e => NeedHandle(task, e));

        if (handlers.IsNullOrEmpty())
        {
            _w(@"No any handlers for processing {TaskType} #{TaskUuid}. Check DI and configuration.",
                typeof(TTask).GetTag(), task.Uuid);
            return NoHandlersResult;
        }

        _t("Processing task to handlers.");
        // Handlers run strictly in sequence in enumeration order. Each call is awaited before the
        // next starts.
        foreach (var handler in handlers)
        {
            result += await ProcessAsync(task, handler);
        }

        return result;
    }

    /// <summary>
    /// Catches every exception type, so a handler fault becomes a Fail result instead of escaping
    /// to the supervisor.
    /// </summary>
    private async Task<BackgroundTaskResultContainer> ProcessAsync(TTask task, IBackgroundTaskHandler<TTask> handler)
    {
        try
        {
            return await handler.ProcessAsync(task);
        }
        catch (Exception exception)
        {
            await _reporter.ProcessExceptionAsync(
                _tag,
                exception,
                info: $"Fail process background task: {this._settings.TaskName} #{task.Uuid}.");

            this._logger.LogError(
                exception: exception,
                message: "Fail process background task: {BackgroundTaskName} #{BackgroundTaskUuid}.",
                args: new object[] { _settings.TaskName, task.Uuid });
        }

        // Reached only after the catch, turning the thrown exception into this handler's
        // contribution to the summed result.
        return BackgroundTaskResultContainer.Fail;
    }
}

internal sealed class DefaultBackgroundTaskExecutor<TTask> : BackgroundTaskExecutorWithFiltering<TTask, IBackgroundTaskHandler<TTask>>
    where TTask : BackgroundTask
{
    public DefaultBackgroundTaskExecutor(
        BackgroundProcessSettings<TTask> settings,
        IEnumerable<IBackgroundTaskHandler<TTask>> handlers,
        IBugReporter reporter,
        ILogger<DefaultBackgroundTaskExecutor<TTask>> logger)
            : base(settings, handlers, reporter, logger)
    {
    }

    /// <summary>
    /// No filtering: every registered handler processes every task.
    /// </summary>
    protected override bool NeedHandle(TTask task, IBackgroundTaskHandler<TTask> handler)
        => true;
}
