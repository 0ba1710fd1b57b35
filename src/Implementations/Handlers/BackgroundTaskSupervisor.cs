/*
 * Decides the outcome of one queued task by rejecting containers without a task, taking a
 * distributed lock on the task, storing the container's data in the repository, running the
 * executor and mapping its result through the configured retry and fail policies. The returned
 * result is only a decision; BackgroundTaskService does the requeuing or dead-lettering. NeedRetry
 * comes back only under a MoveToEnd policy while the container still has attempts; any other
 * non-success result becomes Fail.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Handlers;

internal sealed class BackgroundTaskSupervisor<TTask> : IBackgroundTaskSupervisor<TTask> where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IBackgroundTaskLocker<TTask> _locker;
    private readonly IBackgroundTaskDataRepository<TTask> _repository;
    private readonly IBackgroundTaskExecutor<TTask> _executor;
    private readonly ILogger<BackgroundTaskSupervisor<TTask>> _logger;

    public BackgroundTaskSupervisor(BackgroundProcessSettings<TTask> settings, IBackgroundTaskLocker<TTask> locker,
        IBackgroundTaskDataRepository<TTask> repository, IBackgroundTaskExecutor<TTask> executor,
        ILogger<BackgroundTaskSupervisor<TTask>> logger)
    {
        _settings = settings;
        _locker = locker;
        _repository = repository;
        _executor = executor;
        _logger = logger;
    }

    async Task<BackgroundTaskProcessingResult> IBackgroundTaskSupervisor<TTask>.ProcessAsync(
        BackgroundTaskContainer<TTask> container)
    {
        // A container with no task cannot be locked or executed, so it fails at once.
        if (container.Task == null)
        {
            return BackgroundTaskProcessingResult.Fail;
        }

        return await LockAndProcessAsync(container);
    }

    private async Task<BackgroundTaskProcessingResult> LockAndProcessAsync(BackgroundTaskContainer<TTask> container)
    {
        // The lock, taken for the settings' LockLifetime, covers the whole execution and is
        // disposed when the method returns.
        using var @lock = await IssueTaskLockAsync(container.Task);
        // A lock that cannot be taken yields Success, so the message is settled without running
        // the executor and is neither retried nor dead-lettered.
        if (@lock.IsFailed)
        {
            return BackgroundTaskProcessingResult.Success;
        }

        // The data is pushed before execution so that the data-aware executor can read it back
        // through Get<TData>.
        _repository.Push(container.Task, container.Data);

        var result = await _executor.ExecuteAsync(container.Task);
        return ResolveResult(container, result);
    }

    private Task<IDistributedLock> IssueTaskLockAsync(TTask task)
    {
        _logger.LogDebug("Issue lock for {BackgroundTaskName} #{BackgroundTaskUuid}.", _settings.TaskName, task.Uuid);
        return _locker.IssueLockAsync(task, _settings.LockLifetime);
    }

    private BackgroundTaskProcessingResult ResolveResult(BackgroundTaskContainer<TTask> container,
        BackgroundTaskProcessingResult result)
    {
        if (result.IsNeedRetry)
        {
            return ApplyRetryPolicy(container);
        }

        if (result.IsFail)
        {
            return ApplyFailPolicy(container);
        }

        return BackgroundTaskProcessingResult.Success;
    }

    /// <summary>
    /// Only MoveToEnd allows a retry; any other retry policy turns a retry request into a failure.
    /// </summary>
    private BackgroundTaskProcessingResult ApplyRetryPolicy(BackgroundTaskContainer<TTask> container)
    {
        switch (_settings.RetryPolicy)
        {
            case BackgroundTaskRetryPolicy.MoveToEnd:
                return CheckAttemptsAndRetry(container);
        }

        return BackgroundTaskProcessingResult.Fail;
    }

    private BackgroundTaskProcessingResult ApplyFailPolicy(BackgroundTaskContainer<TTask> container)
    {
        switch (_settings.FailPolicy)
        {
            case BackgroundTaskFailPolicy.MoveToEnd:
                return CheckAttemptsAndRetry(container);

            case BackgroundTaskFailPolicy.MoveToDlq:
                return BackgroundTaskProcessingResult.Fail;
        }

        return BackgroundTaskProcessingResult.Fail;
    }

    /// <summary>
    /// Once attempts are exhausted a retry becomes Fail, which the service then sends to the
    /// dead-letter planner.
    /// </summary>
    private static BackgroundTaskProcessingResult CheckAttemptsAndRetry(BackgroundTaskContainer<TTask> container)
    {
        if (container.NoAttempts)
        {
            return BackgroundTaskProcessingResult.Fail;
        }

        return BackgroundTaskProcessingResult.NeedRetry;
    }
}
