using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

internal interface IBackgroundForcedRunner<TTask> where TTask : BackgroundTask
{
    bool NeedStart { get; }
}
