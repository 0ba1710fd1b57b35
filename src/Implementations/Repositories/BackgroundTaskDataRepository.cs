/*
 * Keeps each task's JSON data in memory, keyed by the task's Uuid, and converts it on read to the
 * requested type with Newtonsoft's ToObject. Accessors built here read back through the same
 * instance.
 */
namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Repositories;

using Abstractions.Models;
using Abstractions.Repositories;
using Abstractions.Tools;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Tools;
using Newtonsoft.Json.Linq;

internal sealed class BackgroundTaskDataRepository<TTask> : IBackgroundTaskDataRepository<TTask>
    where TTask : BackgroundTask
{
    private readonly IDictionary<Guid, JObject?> _storage;
    /// <summary>
    /// The class implements its members explicitly, so this reference to itself typed as the
    /// interface gives the accessor a handle it can call Get on.
    /// </summary>
    private readonly IBackgroundTaskDataRepository<TTask> self;

    public BackgroundTaskDataRepository()
    {
        this._storage = new Dictionary<Guid, JObject?>();
        this.self = this;
    }

    IBackgroundTaskDataAccessor<TData> IBackgroundTaskDataRepository<TTask>.BuildAccessor<TData>(TTask task)
        => new BackgroundTaskDataAccessor<TTask, TData>(task, this.self);

    /// <summary>
    /// Returns default for a null task or an unknown Uuid. Otherwise the stored JObject is
    /// converted to TData, and a stored null stays null.
    /// </summary>
    TData? IBackgroundTaskDataRepository<TTask>.Get<TData>(TTask task) where TData : class
    {
        if (task is null)
            return default;

        if (this._storage.TryGetValue(task.Uuid, out var store))
            return store?.ToObject<TData>();

        return default;
    }

    /// <summary>
    /// A null task or null data is ignored, so an existing entry for that Uuid is kept. Non-null
    /// data replaces any earlier entry for the same Uuid.
    /// </summary>
    void IBackgroundTaskDataRepository<TTask>.Push(TTask task, JObject? data)
    {
        if (task is null)
            return;

        if (data is null)
            return;

        this._storage[task.Uuid] = data;
    }
}
