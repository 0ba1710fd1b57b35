/*
 * Tracks each task's lifecycle in MongoDB through the CRUD repository for TTask. TryStartAsync
 * claims a task by rereading it and setting StartDate only while it is neither started nor
 * completed. CompleteAsync and FailAsync both go through one private helper that stamps
 * CompletionDate and records IsSuccessful. ResetAsync clears StartDate.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using MongoDB.Bson;
using Action = System.Action;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Repositories;

internal sealed class BackgroundTaskRepository<TTask> : IBackgroundTaskRepository<TTask>
    where TTask : BackgroundTask
{
    private readonly IMongoCrudRepository<TTask> _repository;

    public BackgroundTaskRepository(IMongoCrudFactory factory)
    {
        _repository = factory.Get<TTask>();
    }

    async Task<TTask> IBackgroundTaskRepository<TTask>.FindAsync(ObjectId taskId)
    {
        return await _repository.FindAsync(taskId);
    }

    Task<TTask> IBackgroundTaskRepository<TTask>.PushAsync(TTask task)
    {
        return _repository.AddAsync(task);
    }

    async Task<bool> IBackgroundTaskRepository<TTask>.TryStartAsync(TTask task)
    {
        if (task is null) return false;
        // The stored task is reread so the checks below use its current state rather than the
        // caller's copy.
        task = await _repository.FindAsync(task.Id);
        if (task.IsStarted) return false;
        if (task.IsCompleted) return false;

        // The checks are made again inside the update, on the stored document, so of two callers
        // reading the task at the same moment only the first to write gets true.
        var isStarted = false;
        await _repository.UpdateAsync(task.Id, update =>
        {
            if (update.IsStarted || update.IsCompleted) return;
            update.StartDate = DateTimeOffset.UtcNow;
            isStarted = true;
        });
        return isStarted;
    }

    Task IBackgroundTaskRepository<TTask>.CompleteAsync(TTask task)
    {
        return CompleteAsync(task, isSuccessful: true);
    }

    Task IBackgroundTaskRepository<TTask>.FailAsync(TTask task)
    {
        return CompleteAsync(task, isSuccessful: false);
    }

    async Task IBackgroundTaskRepository<TTask>.ResetAsync(TTask task)
    {
        if (task is null) return;
        // Only StartDate is cleared here, and CompletionDate and IsSuccessful keep their values.
        await _repository.UpdateAsync(task.Id, update => update.StartDate = null);
    }

    async Task CompleteAsync(TTask task, bool isSuccessful)
    {
        if (task is null) return;
        await _repository.UpdateAsync(task.Id, update =>
        {
            // Completion and failure share this path, so both stamp CompletionDate, and only
            // IsSuccessful tells them apart.
            update.CompletionDate = DateTimeOffset.UtcNow;
            update.IsSuccessful = isSuccessful;
        });
    }
}
