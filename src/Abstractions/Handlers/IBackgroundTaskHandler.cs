using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;

public interface IBackgroundTaskHandler<TTask> where TTask : BackgroundTask
{
    Task<BackgroundTaskResultContainer> ProcessAsync(TTask task);
}

public interface IBackgroundTaskHandler<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    Task<BackgroundTaskResultContainer> ProcessAsync(TTask task, TData data);
}
