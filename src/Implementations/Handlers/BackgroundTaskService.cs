/*
 * Runs as a hosted service that consumes queued background tasks of one type and turns each
 * outcome into a message result for the queue. The host starts it only when execution is enabled
 * or forced, and ExecuteAsync then registers ProcessAsync as the queue's consumer callback. For
 * each message it opens a DI scope, starts an attempt record, decrements the remaining attempts
 * and asks the scoped supervisor for a result. Retries are published to the queue again, failures
 * go to the dead-letter planner, and thrown exceptions follow the critical-fail policy; when
 * result saving is enabled, each path also saves the attempt.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Handlers;

internal sealed class BackgroundTaskService<TTask> : BackgroundService where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IBackgroundForcedRunner<TTask> _forcedRunner;
    private readonly IBackgroundTaskQueue<TTask> _queue;
    private readonly IBackgroundTaskAttemptsService<TTask> _attempts;
    private readonly IDeadLettersPlanner<TTask> _deadLettersPlanner;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger<BackgroundTaskService<TTask>> _logger;
    private readonly IBugReporter _reporter;

    /// <summary>
    /// Tag identifying this closed generic type in the bug reports sent from the exception path.
    /// </summary>
    private readonly string _tag = typeof(BackgroundTaskService<TTask>).GetTag();


    public BackgroundTaskService(BackgroundProcessSettings<TTask> settings,
        IBackgroundForcedRunner<TTask> forcedRunner, IBackgroundTaskQueue<TTask> queue,
        IBackgroundTaskAttemptsService<TTask> attempts, IDeadLettersPlanner<TTask> deadLettersPlanner,
        IServiceScopeFactory serviceScopeFactory, ILogger<BackgroundTaskService<TTask>> logger, IBugReporter reporter)
    {
        _settings = settings;
        _forcedRunner = forcedRunner;
        _queue = queue;
        _attempts = attempts;
        _deadLettersPlanner = deadLettersPlanner;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
        _reporter = reporter;
    }

    /// <summary>
    /// Either condition alone is enough: a forced run starts the service even when execution is
    /// disabled in settings.
    /// </summary>
    private bool NeedStart
    {
        get
        {
            if (_forcedRunner.NeedStart)
            {
                return true;
            }

            if (_settings.IsExecutionEnabled)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// When NeedStart is false, base.StartAsync is skipped, so ExecuteAsync never runs and no
    /// consumers are registered for this task type.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        if (NeedStart)
        {
            await base.StartAsync(cancellationToken);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // BackgroundService runs ExecuteAsync synchronously up to its first await, so yielding
        // first lets host startup continue before the queue is touched.
        await Task.Yield();
        // If the host is already stopping, this throw ends execution before any consumer is
        // registered.
        stoppingToken.ThrowIfCancellationRequested();

        // ConsumersQuantity sets how many consumers call ProcessAsync; each call handles one
        // container and returns a result that decides how its message is settled.
        _queue.Consume(_settings.ConsumersQuantity, ProcessAsync);
    }

    private static BackgroundTaskProcessingAttemptDto Start(BackgroundTaskContainer<TTask> container)
    {
        return BackgroundTaskProcessingAttemptDto.Start(container.RemainingAttempts);
    }

    private async Task<RabbitMessageProcessingResult> ProcessAsync(BackgroundTaskContainer<TTask> container)
    {
        // A fresh scope per message gives the supervisor and its dependencies their own scoped
        // instances, and it is disposed once the result is returned.
        using var scope = _serviceScopeFactory.CreateScope();

        // The attempt starts before the decrement, so it records the count the message arrived
        // with: a container with 3 remaining attempts starts an attempt at 3 and continues with 2.
        var attempt = Start(container);
        var newContainer = PrepareNewContainer(container);

        return await ProcessAsync(newContainer, scope, attempt);
    }

    private static BackgroundTaskContainer<TTask> PrepareNewContainer(BackgroundTaskContainer<TTask> container)
    {
        // The lowered RemainingAttempts travels with the returned container and is the value
        // published again if the message is requeued.
        var newContainer = container;
        newContainer.RemainingAttempts = container.RemainingAttempts - 1;

        return newContainer;
    }

    private async Task<RabbitMessageProcessingResult> ProcessAsync(BackgroundTaskContainer<TTask> container,
        IServiceScope scope, BackgroundTaskProcessingAttemptDto attempt)
    {
        _logger.LogDebug("Get notification for processing background task: {BackgroundTaskName} #{BackgroundTaskUuid}.",
            _settings.TaskName, container.Task?.Uuid);

        // An exception from resolving the supervisor, from processing or from completing the
        // result is reported and logged, then handled by the critical-fail policy instead of
        // reaching the queue consumer.
        try
        {
            var supervisor = scope.ServiceProvider.GetRequiredService<IBackgroundTaskSupervisor<TTask>>();
            var result = await supervisor.ProcessAsync(container);

            return await CompleteAsync(container, result, attempt);
        }
        catch (Exception exception)
        {
            await _reporter.ProcessExceptionAsync(_tag, exception,
                $"Problem with process background task: {_settings.TaskName} #{container.Task?.Uuid}.");

            _logger.LogError(exception, "Problem with process background task: {BackgroundTaskName} #{BackgroundTaskUuid}.",
                _settings.TaskName, container.Task?.Uuid);
        }

        return await CompleteWithCriticalFailAsync(container, attempt);
    }

    private async Task<RabbitMessageProcessingResult> CompleteAsync(BackgroundTaskContainer<TTask> container,
        BackgroundTaskProcessingResult processingResult, BackgroundTaskProcessingAttemptDto attempt)
    {
        // The message result is decided, and any republish or dead-letter publish is done, before
        // the attempt is saved.
        var result = ProcessResult(container, processingResult);
        await SaveResultAsync(processingResult, container, attempt);

        return result;
    }

    private RabbitMessageProcessingResult ProcessResult(BackgroundTaskContainer<TTask> container,
        BackgroundTaskProcessingResult result)
    {
        // Retry is checked first, so it wins over failure when a result reports both.
        if (result.IsNeedRetry)
        {
            return Requeue(container);
        }

        if (result.IsFail)
        {
            return PlanDeadLetter(container);
        }

        _logger.LogDebug("Complete processing background task: {BackgroundTaskName} #{BackgroundTaskId}.",
            _settings.TaskName, container.Task.Uuid);

        return RabbitMessageProcessingResult.Processed;
    }

    private async Task<RabbitMessageProcessingResult> CompleteWithCriticalFailAsync(
        BackgroundTaskContainer<TTask> container, BackgroundTaskProcessingAttemptDto attempt)
    {
        var result = ProcessCriticalFail(container);
        // The attempt is always saved as a failure here, whatever the policy decides about the
        // message.
        await SaveResultAsync(BackgroundTaskProcessingResult.Fail, container, attempt);

        return result;
    }

    private RabbitMessageProcessingResult ProcessCriticalFail(BackgroundTaskContainer<TTask> container)
    {
        // Retry hands the message back with NeedReQueue and publishes nothing; MoveToEnd publishes
        // the container again and marks the current message Processed; MoveToDlq goes to the
        // dead-letter planner; any other value drops the message as CantBeProcessed.
        switch (_settings.CriticalFailPolicy)
        {
            case BackgroundTaskCriticalFailPolicy.Retry:
                LogAboutFailProcessing(container, true);
                return RabbitMessageProcessingResult.NeedReQueue;

            case BackgroundTaskCriticalFailPolicy.MoveToEnd:
                return Requeue(container);

            case BackgroundTaskCriticalFailPolicy.MoveToDlq:
                return PlanDeadLetter(container);
        }

        LogAboutFailProcessing(container, false);
        return RabbitMessageProcessingResult.CantBeProcessed;
    }

    private async Task SaveResultAsync(BackgroundTaskProcessingResult result, BackgroundTaskContainer<TTask> container,
        BackgroundTaskProcessingAttemptDto attempt)
    {
        // With saving disabled no attempt is stored, although the attempt was still started and
        // the container decremented.
        if (_settings.IsSavingResultEnabled == false)
        {
            _logger.LogDebug("Saving result disabled for background task {BackgroundTaskName}.", _settings.TaskName);
            return;
        }

        await _attempts.SaveAsync(container, attempt.Complete(result.IsSuccess));
    }

    private void LogAboutFailProcessing(BackgroundTaskContainer<TTask> container, bool isWillRetry)
    {
        if (isWillRetry)
        {
            _logger.LogWarning(
                "Fail processing background task. Task {BackgroundTaskName} #{BackgroundTaskId} will be requeued.",
                _settings.TaskName, container.Task?.Uuid);
        }
        else
        {
            _logger.LogError(
                "Fail processing background task. Task {BackgroundTaskName} #{BackgroundTaskId} will be dequeued.",
                _settings.TaskName, container.Task?.Uuid);
        }
    }

    /// <summary>
    /// Returning Processed settles the current message, while the container, with its decremented
    /// attempt count, is published to the queue again.
    /// </summary>
    private RabbitMessageProcessingResult Requeue(BackgroundTaskContainer<TTask> container)
    {
        LogAboutFailProcessing(container, true);
        _queue.Publish(container);
        return RabbitMessageProcessingResult.Processed;
    }

    /// <summary>
    /// The dead-letter planner receives the container, and the message is reported as
    /// CantBeProcessed.
    /// </summary>
    private RabbitMessageProcessingResult PlanDeadLetter(BackgroundTaskContainer<TTask> container)
    {
        LogAboutFailProcessing(container, false);
        _deadLettersPlanner.Publish(container);
        return RabbitMessageProcessingResult.CantBeProcessed;
    }
}
