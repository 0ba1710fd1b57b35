/*
 * MongoDB store for task data, where each record is linked to its task by TaskId. PushAsync stamps
 * the task's id onto the data and inserts it, and GetAsync returns the first document with that
 * TaskId.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using MongoDB.Driver;
using Action = System.Action;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Repositories;

[Obsolete("This class is obsolete and will remove later in task: PHRM-11052.")]
internal class BackgroundTaskDataRepository<TTask, TData> :
    IBackgroundTaskDataRepository<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly IMongoCrudRepository<TData> _repository;

    public BackgroundTaskDataRepository(IMongoCrudFactory factory)
    {
        _repository = factory.Get<TData>();
    }

    async Task<TExtendedData> IBackgroundTaskDataRepository<TTask, TData>.
        GetAsync<TExtendedData>(TTask task)
    {
        // A null task returns default without querying the collection.
        if (task is null) return default;

        var builder = new FilterDefinitionBuilder<TData>();
        var filter = builder.Eq(e => e.TaskId, task.Id);

        return await _repository.RawCollection
            .Find(filter)
            .As<TExtendedData>()
            .FirstOrDefaultAsync();
    }

    async Task IBackgroundTaskDataRepository<TTask, TData>.PushAsync(TTask task, TData data)
    {
        if (task is null) return;
        if (data is null) return;

        // Any TaskId already on the data is overwritten, so a later GetAsync for this task filters
        // on the same id.
        data.TaskId = task.Id;
        await _repository.AddAsync(data);
    }
}
