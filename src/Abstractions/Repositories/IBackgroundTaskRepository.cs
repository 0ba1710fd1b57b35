/*
 * Persistence contract for a task's lifecycle: find and store tasks, claim one through
 * TryStartAsync, mark it completed or failed, or reset its start.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using MongoDB.Bson;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;

internal interface IBackgroundTaskRepository<TTask>
    where TTask : BackgroundTask
{
    Task<TTask> FindAsync(ObjectId taskId);
    Task<TTask> PushAsync(TTask task);
    Task<bool> TryStartAsync(TTask task);
    Task CompleteAsync(TTask task);
    Task FailAsync(TTask task);

    Task ResetAsync(TTask task);
}
