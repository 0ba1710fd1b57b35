/*
 * Takes a distributed lock for each task, with the given expiry, keyed by the task name from
 * settings and the task's Uuid rendered as a string. A failed acquisition does not throw; the lock
 * object is returned with IsFailed set, so callers must check it. Both paths return the lock and
 * differ only in logging: a warning on failure, a debug entry on success.
 */
using System;
using System.Threading.Tasks;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

internal sealed class BackgroundTaskLocker<TTask> : IBackgroundTaskLocker<TTask> where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IDistributedLocker _locker;
    private readonly ILogger<BackgroundTaskLocker<TTask>> _logger;

    public BackgroundTaskLocker(
        BackgroundProcessSettings<TTask> settings,
        IDistributedLocker locker,
        ILogger<BackgroundTaskLocker<TTask>> logger)
    {
        _settings = settings;
        _locker = locker;
        _logger = logger;
    }

    async Task<IDistributedLock> IBackgroundTaskLocker<TTask>.IssueLockAsync(TTask task, TimeSpan expiry)
    {
        // A null task is rejected before any key is built, since the key needs its Uuid.
        if (task is null) throw new ArgumentNullException(nameof(task));

        var taskUuid = $"{task.Uuid}";
        var @lock = await _locker.CreateLockAsync(expiry, _settings.TaskName, taskUuid);

        if (@lock.IsFailed)
        {
            _logger.LogWarning("Failed to acquire lock for {BackgroundTaskName} #{BackgroundTaskUuid}.", _settings.TaskName, taskUuid);
            return @lock;
        }

        _logger.LogDebug("Lock acquired for {BackgroundTaskName} #{BackgroundTaskUuid}.", _settings.TaskName, taskUuid);
        return @lock;
    }
}
