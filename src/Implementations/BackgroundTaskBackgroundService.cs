/*
 * Runs as a hosted service that, when a forced run or the execution setting allows it, subscribes
 * a handler to the task queue and processes each delivered task container. For every message it
 * opens a DI scope, starts an attempt record and builds a copy with one fewer remaining attempt. A
 * scoped supervisor then does the work on that copy. The supervisor's result, or a caught
 * exception handled by the critical-fail policy, becomes a broker result. That result can mean the
 * task completed, was republished with a delay, was dead-lettered or was handed back for requeue,
 * and the attempt is saved afterwards when saving is enabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.Logging.Tools.Delegates;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

internal sealed class BackgroundTaskBackgroundService<TTask>
    : BackgroundService where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IBackgroundForcedRunner<TTask> _forcedRunner;
    private readonly IBackgroundTaskQueue<TTask> _queue;
    private readonly IBackgroundTaskAttemptsService<TTask> _attempts;
    private readonly IDeadLettersPlanner<TTask> _deadLettersPlanner;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IBugReporter _reporter;
    private readonly ILogger<BackgroundTaskBackgroundService<TTask>> _logger;
    private readonly Logger _e;
    private readonly Logger _w;
    private readonly Logger _d;
    private readonly Logger _t;
    private readonly string _tag = typeof(BackgroundTaskBackgroundService<TTask>).GetTag();

    public BackgroundTaskBackgroundService(
        BackgroundProcessSettings<TTask> settings,
        IBackgroundForcedRunner<TTask> forcedRunner,
        IBackgroundTaskQueue<TTask> queue,
        IBackgroundTaskAttemptsService<TTask> attempts,
        IDeadLettersPlanner<TTask> deadLettersPlanner,
        IServiceScopeFactory serviceScopeFactory,
        IBugReporter reporter,
        ILogger<BackgroundTaskBackgroundService<TTask>> logger)
    {
        _settings = settings;
        _forcedRunner = forcedRunner;
        _queue = queue;
        _attempts = attempts;
        _deadLettersPlanner = deadLettersPlanner;
        _serviceScopeFactory = serviceScopeFactory;
        _reporter = reporter;
        _logger = logger;
        _e = logger.ErrorDelegate();
        _w = logger.WarningDelegate();
        _d = logger.DebugDelegate();
        _t = logger.TraceDelegate();
    }

    /// <summary>
    /// Either a forced run or the execution flag in settings is enough; with both off, the service
    /// never subscribes to the queue.
    /// </summary>
    private bool NeedStart
    {
        get
        {
            if (_forcedRunner.NeedStart) return true;
            if (_settings.IsExecutionEnabled) return true;

            return false;
        }
    }

    /// <summary>
    /// When NeedStart is false, base.StartAsync is skipped, so ExecuteAsync never runs and no
    /// consumers are attached, while the host still sees StartAsync complete.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        if (NeedStart)
        {
            _t("Starting background service.");
            await base.StartAsync(cancellationToken);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yielding first lets StartAsync return to the host before the subscription work runs;
        // cancellation is checked after that, so a stop requested during startup subscribes
        // nothing.
        await Task.Yield();
        stoppingToken.ThrowIfCancellationRequested();

        // Consume registers ProcessAsync as the handler and returns, so ExecuteAsync ends here and
        // each message is then handled through the callback.
        _queue.Consume(_settings.ConsumersQuantity, ProcessAsync);
    }

    /// <summary>
    /// The attempt is started from the remaining count as received, before PrepareNewContainer
    /// decrements it.
    /// </summary>
    private static BackgroundTaskAttemptDto Start(BackgroundTaskContainer<TTask> container)
    {
        return BackgroundTaskAttemptDto.Start(container.RemainingAttempts);
    }

    /// <summary>
    /// Runs once for each delivered message. The scope lives until processing and result saving
    /// finish, so scoped services resolved inside it, including the supervisor, are fresh for each
    /// message.
    /// </summary>
    private async Task<RabbitMessageProcessingResult> ProcessAsync(BackgroundTaskContainer<TTask> container)
    {
        _t("Creating scope.");
        using var scope = _serviceScopeFactory.CreateScope();

        _t("Creating attempt.");
        var attempt = Start(container);

        _t("Preparing new task container.");
        var newContainer = PrepareNewContainer(container);

        _t("Processing task.");
        return await ProcessAsync(newContainer, scope, attempt);
    }

    /// <summary>
    /// The record copy carries one fewer remaining attempt; it is the container given to the
    /// supervisor and republished by Requeue, so each round trip spends one attempt: a message
    /// received with 3 is republished with 2. No lower bound is applied here, so 0 becomes -1.
    /// </summary>
    private static BackgroundTaskContainer<TTask> PrepareNewContainer(BackgroundTaskContainer<TTask> container)
    {
        return container with { RemainingAttempts = container.RemainingAttempts - 1 };
    }

    /// <summary>
    /// The try covers both the supervisor work and CompleteAsync, so an exception thrown while
    /// publishing or saving also ends in the critical-fail path.
    /// </summary>
    private async Task<RabbitMessageProcessingResult> ProcessAsync(
        BackgroundTaskContainer<TTask> container,
        IServiceScope scope,
        BackgroundTaskAttemptDto attempt)
    {
        _d("Get notification for processing background task: {BackgroundTaskName} #{BackgroundTaskUuid}.",
            _settings.TaskName, container.Task?.Uuid);

        try
        {
            var supervisor = scope.ServiceProvider.GetRequiredService<IBackgroundTaskSupervisor<TTask>>();
            var processingResult = await supervisor.ProcessAsync(container);

            return await CompleteAsync(container, processingResult, attempt);
        }
        catch (Exception e)
        {
            // The exception is reported and logged, then control falls through to the
            // critical-fail handling below instead of rethrowing.
            await _reporter.ProcessExceptionAsync(_tag, e, $"Problem with process background task: {_settings.TaskName} #{container.Task?.Uuid}.");
            _logger.LogError(e,
                "Problem with process background task: {BackgroundTaskName} #{BackgroundTaskUuid}.",
                _settings.TaskName, container.Task?.Uuid);
        }

        return await CompleteWithCriticalFailAsync(container, attempt);
    }

    /// <summary>
    /// The broker result is decided, and any republish or dead-letter publish is done, before the
    /// attempt is saved; if saving throws, those publishes have already happened by the time the
    /// exception reaches ProcessAsync.
    /// </summary>
    private async Task<RabbitMessageProcessingResult> CompleteAsync(
        BackgroundTaskContainer<TTask> container,
        BackgroundTaskResultContainer processingResult,
        BackgroundTaskAttemptDto attempt)
    {
        _t("Processing result.");
        var result = ProcessResult(container, processingResult);

        _t("Saving result.");
        await SaveResultAsync(processingResult, container, attempt);

        return result;
    }

    private RabbitMessageProcessingResult ProcessResult(
        BackgroundTaskContainer<TTask> container,
        BackgroundTaskResultContainer result)
    {
        // Retry is checked before failure, so a result flagged both ways is requeued, not
        // dead-lettered.
        if (result.IsNeedRetry)
            return Requeue(container, result.Delay);

        if (result.IsFail)
            return PlanDeadLetter(container);

        _d("Complete processing background task: {BackgroundTaskName} #{BackgroundTaskId}.",
            _settings.TaskName, container.Task.Uuid);

        return RabbitMessageProcessingResult.Processed;
    }

    /// <summary>
    /// Records the attempt with the Fail result whichever policy the settings choose.
    /// </summary>
    private async Task<RabbitMessageProcessingResult> CompleteWithCriticalFailAsync(
        BackgroundTaskContainer<TTask> container,
        BackgroundTaskAttemptDto attempt)
    {
        var result = ProcessCriticalFail(container);
        await SaveResultAsync(BackgroundTaskResultContainer.Fail, container, attempt);

        return result;
    }

    private RabbitMessageProcessingResult ProcessCriticalFail(BackgroundTaskContainer<TTask> container)
    {
        // Retry returns NeedReQueue without publishing anything, so the decremented copy is not
        // sent. MoveToEnd republishes the copy with the settings delay, and MoveToDlq hands it to
        // the dead-letter planner. Ignore and any unlisted value return CantBeProcessed without
        // dead-lettering.
        switch (_settings.CriticalFailPolicy)
        {
            case BackgroundTaskCriticalFailPolicy.Retry:
                LogAboutFailProcessing(container, true);
                return RabbitMessageProcessingResult.NeedReQueue;
            case BackgroundTaskCriticalFailPolicy.MoveToEnd:
                return Requeue(container);
            case BackgroundTaskCriticalFailPolicy.MoveToDlq:
                return PlanDeadLetter(container);
            case BackgroundTaskCriticalFailPolicy.Ignore:
            default:
                LogAboutFailProcessing(container, false);
                return RabbitMessageProcessingResult.CantBeProcessed;
        }
    }
    
    private async Task SaveResultAsync(
        BackgroundTaskResultContainer result,
        BackgroundTaskContainer<TTask> container,
        BackgroundTaskAttemptDto attempt)
    {
        // When saving is disabled, the attempt started in ProcessAsync is never completed or
        // stored.
        if (! _settings.IsSavingResultEnabled)
        {
            _d("Saving result disabled for background task {BackgroundTaskName}.", _settings.TaskName);
            return;
        }

        await _attempts.SaveAsync(container, attempt.Complete(result.IsSuccess));
    }

    private void LogAboutFailProcessing(
        BackgroundTaskContainer<TTask> container,
        bool isWillRetry,
        TimeSpan? delay = null)
    {
        // Retries are logged as warnings, with a null delay shown as zero; every other case is
        // logged as an error saying the task leaves the queue.
        if (isWillRetry)
        {
            _w("Fail processing background task. Task {BackgroundTaskName} #{BackgroundTaskId} will be requeued with delay {RetryDelay}.",
                _settings.TaskName, container.Task?.Uuid, delay ?? TimeSpan.Zero);
            
            return;
        }

        _e("Fail processing background task. Task {BackgroundTaskName} #{BackgroundTaskId} will be dequeued.",
            _settings.TaskName, container.Task?.Uuid);
    }

    /// <summary>
    /// A copy is republished in place of the current message, so the current one is reported as
    /// Processed; a null delay makes the queue use the delay from settings.
    /// </summary>
    private RabbitMessageProcessingResult Requeue(
        BackgroundTaskContainer<TTask> container,
        TimeSpan? delay = null)
    {
        LogAboutFailProcessing(container, true, delay);

        _queue.Publish(container, delay);

        return RabbitMessageProcessingResult.Processed;
    }

    /// <summary>
    /// The container goes to the dead-letter planner, and CantBeProcessed is returned for the
    /// current message.
    /// </summary>
    private RabbitMessageProcessingResult PlanDeadLetter(BackgroundTaskContainer<TTask> container)
    {
        LogAboutFailProcessing(container, false);

        _deadLettersPlanner.Publish(container);

        return RabbitMessageProcessingResult.CantBeProcessed;
    }
}
