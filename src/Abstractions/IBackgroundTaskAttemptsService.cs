using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

internal interface IBackgroundTaskAttemptsService<TTask> where TTask : BackgroundTask
{
    Task SaveAsync(BackgroundTaskContainer<TTask> container, BackgroundTaskAttemptDto attempt);
}
