using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

/// <summary>
/// Publishes new tasks of one type; a null delay falls back to the process's default delay.
/// </summary>
public interface IBackgroundTaskPlanner<TTask> where TTask : BackgroundTask
{
    Task<TTask> Publish(TTask task, TimeSpan? delay);
}

/// <summary>
/// Publishes new tasks of one type together with their data.
/// </summary>
public interface IBackgroundTaskPlanner<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    Task<TTask> Publish(TTask task, TData data, TimeSpan? delay);
}
