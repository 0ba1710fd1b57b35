/*
 * Contracts for storing the data that travels with a queued task, keyed by that task. The newer
 * interface takes raw JSON and reads it back typed or through an accessor. The older interface
 * reads and writes typed data asynchronously.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;
using Newtonsoft.Json.Linq;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;

/// <summary>
/// Holds each task's data, as it came through the queue, while the task is processed.
/// </summary>
internal interface IBackgroundTaskDataRepository<TTask> where TTask : BackgroundTask
{
    IBackgroundTaskDataAccessor<TData> BuildAccessor<TData>(TTask task) where TData : BackgroundTaskData;

    TData? Get<TData>(TTask task) where TData : BackgroundTaskData;

    void Push(TTask task, JObject? data);
}

[Obsolete("This interface is obsolete and will remove later in task: PHRM-11052.")]
internal interface IBackgroundTaskDataRepository<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    /// <summary>
    /// The default body forwards to the generic overload with TExtendedData set to TData.
    /// </summary>
    Task<TData> GetAsync(TTask task) => GetAsync<TData>(task);

    Task<TExtendedData> GetAsync<TExtendedData>(TTask task)
        where TExtendedData : TData;

    Task PushAsync(TTask task, TData data);
}
