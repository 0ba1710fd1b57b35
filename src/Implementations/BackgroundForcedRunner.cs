/*
 * Carries a fixed NeedStart flag for one task type, set once at construction and exposed only
 * through the explicit interface property.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

internal sealed class BackgroundForcedRunner<TTask> : IBackgroundForcedRunner<TTask>
    where TTask : BackgroundTask
{
    private readonly bool _needStart;

    internal BackgroundForcedRunner(bool needStart)
    {
        _needStart = needStart;
    }

    bool IBackgroundForcedRunner<TTask>.NeedStart => _needStart;
}
