using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

internal interface IDeadLettersPlanner<TTask> where TTask : BackgroundTask
{
    void Publish(BackgroundTaskContainer<TTask> container);
}
