/*
 * Defines the contract for running one background task and returning its result container.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Executors;

public interface IBackgroundTaskExecutor<TTask> where TTask : BackgroundTask
{
    Task<BackgroundTaskResultContainer> ExecuteAsync(TTask task);
}
