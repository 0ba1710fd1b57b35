/*
 * Internal contract that takes a task wrapped in a container, processes it and yields a result
 * container.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

internal interface IBackgroundTaskSupervisor<TTask> where TTask : BackgroundTask
{
    Task<BackgroundTaskResultContainer> ProcessAsync(BackgroundTaskContainer<TTask> container);
}
