/*
 * Drives one incoming task through locking, data storage, execution and result policy.
 * ProcessAsync rejects a container without a task, then LockAndProcessAsync takes a distributed
 * lock that lives for the configured LockLifetime. If the lock cannot be taken, the task is
 * treated as handled elsewhere. Otherwise the container's data is pushed into the repository
 * before the executor runs, because data-aware executors read it back from there. The executor's
 * result then passes through ResolveResult. There the retry and fail policies decide between
 * Success, NeedRetry with an optional delay, and Fail. MoveToEnd only yields NeedRetry while the
 * container still has attempts.
 */
namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

using Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Executors;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Tallenix.Libraries.CSharp.Logging.Tools;
using Tallenix.Libraries.CSharp.Logging.Tools.Delegates;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;
using Microsoft.Extensions.Logging;

internal sealed class BackgroundTaskSupervisor<TTask> : IBackgroundTaskSupervisor<TTask>
    where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IBackgroundTaskLocker<TTask> _locker;
    private readonly IBackgroundTaskDataRepository<TTask> _repository;
    private readonly IBackgroundTaskExecutor<TTask> _executor;
    /// <summary>
    /// Logger delegates fixed at error, debug and trace level, so call sites pass only the message
    /// and its arguments.
    /// </summary>
    private readonly Logger _e;
    private readonly Logger _d;
    private readonly Logger _t;

    public BackgroundTaskSupervisor(
        BackgroundProcessSettings<TTask> settings,
        IBackgroundTaskLocker<TTask> locker,
        IBackgroundTaskDataRepository<TTask> repository,
        IBackgroundTaskExecutor<TTask> executor,
        ILogger<BackgroundTaskSupervisor<TTask>> logger)
    {
        this._settings = settings;
        this._locker = locker;
        this._repository = repository;
        this._executor = executor;
        this._e = logger.ErrorDelegate();
        this._d = logger.DebugDelegate();
        this._t = logger.TraceDelegate();
    }

    async Task<BackgroundTaskResultContainer>
        IBackgroundTaskSupervisor<TTask>.ProcessAsync(BackgroundTaskContainer<TTask> container)
    {
        this._t("Checking task.");
        // A missing task leaves no Uuid to lock on or key data by, so the container fails before
        // any lock is requested.
        if (container.Task is null)
        {
            _e("Not found task in container.");
            return BackgroundTaskResultContainer.Fail;
        }

        this._t("Processing task.");
        return await this.LockAndProcessAsync(container);
    }

    private async Task<BackgroundTaskResultContainer> LockAndProcessAsync(BackgroundTaskContainer<TTask> container)
    {
        _t("Trying to lock task.");
        // This is issued before the try, so if issuing throws there is no handle for the finally
        // to dispose.
        var @lock = await this.IssueTaskLockAsync(container.Task);
        try
        {
            // A failed lock returns Success rather than Fail or NeedRetry. The task is then
            // dropped by this worker instead of being fed into the retry or fail policy while
            // another holder processes it.
            if (@lock.IsFailed)
            {
                _t("Task is already processing.");
                return BackgroundTaskResultContainer.Success;
            }

            _t("Saving task with data.");
            // Data must be stored before execution, because the executor looks it up by the task's
            // Uuid. A null Data is ignored by the repository, leaving any earlier entry in place.
            this._repository.Push(container.Task, container.Data);

            _t("Trying to execute task.");
            var result = await this._executor.ExecuteAsync(container.Task);

            _t("Resolving task result.");
            return ResolveResult(container, result);
        }
        finally
        {
            // Runs on every exit, including the early Success for a failed lock and any exception
            // thrown by the executor. The lock is therefore released or its failed handle
            // disposed.
            @lock?.Dispose();
        }
    }

    private Task<IDistributedLock> IssueTaskLockAsync(TTask task)
    {
        this._d("Issue lock for {BackgroundTaskName} #{BackgroundTaskUuid}.", _settings.TaskName, task.Uuid);
        return this._locker.IssueLockAsync(task, _settings.LockLifetime);
    }

    private BackgroundTaskResultContainer ResolveResult(
        BackgroundTaskContainer<TTask> container,
        BackgroundTaskResultContainer result)
    {
        // Retry is checked before fail, so a result that carries both flags follows the retry
        // policy.
        if (result.IsNeedRetry)
        {
            _t("Applying retry policy to task.");
            return ApplyRetryPolicy(container, result.Delay);
        }

        if (result.IsFail)
        {
            _t("Applying fail policy to task.");
            return ApplyFailPolicy(container);
        }

        return BackgroundTaskResultContainer.Success;
    }

    /// <summary>
    /// Only MoveToEnd turns a retry request into another attempt, keeping the executor's delay. Any
    /// other policy value turns the request into Fail.
    /// </summary>
    private BackgroundTaskResultContainer ApplyRetryPolicy(
        BackgroundTaskContainer<TTask> container,
        TimeSpan? delay)
        => _settings.RetryPolicy switch
        {
            BackgroundTaskRetryPolicy.MoveToEnd => CheckAttemptsAndRetry(container, delay),
            _ => BackgroundTaskResultContainer.Fail
        };

    /// <summary>
    /// Same shape as the retry policy, but no delay is passed. A MoveToEnd retry after a failure
    /// therefore carries a null delay.
    /// </summary>
    private BackgroundTaskResultContainer ApplyFailPolicy(
        BackgroundTaskContainer<TTask> container)
        => this._settings.FailPolicy switch
        {
            BackgroundTaskFailPolicy.MoveToEnd => CheckAttemptsAndRetry(container),
            _ => BackgroundTaskResultContainer.Fail
        };

    /// <summary>
    /// For example, an executor asks for a retry with a 5-second delay and the policy is MoveToEnd.
    /// If NoAttempts is false, the result is NeedRetry(5 s). If NoAttempts is true, it is Fail.
    /// </summary>
    private BackgroundTaskResultContainer CheckAttemptsAndRetry(
        BackgroundTaskContainer<TTask> container,
        TimeSpan? delay = null)
        => container.NoAttempts switch
        {
            true => this.EndAttemptsAndFail(container),
            false => BackgroundTaskResultContainer.NeedRetry(delay)
        };

    private BackgroundTaskResultContainer EndAttemptsAndFail(BackgroundTaskContainer<TTask> container)
    {
        this._d("Task #{BackgroundTaskUuid} attempts ended.", container.Task.Uuid);
        return BackgroundTaskResultContainer.Fail;
    }
}
