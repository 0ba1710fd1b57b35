using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;

/// <summary>
/// A handler that reads its task's data when it needs it, as any type derived from TData.
/// </summary>
public interface IBackgroundTaskWithAccessorHandler<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    Task<BackgroundTaskResultContainer> ProcessAsync(TTask task, IBackgroundTaskDataAccessor<TData> accessor);
}
