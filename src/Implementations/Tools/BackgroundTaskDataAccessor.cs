/*
 * Binds one task to a data repository, so holders of the accessor can read that task's data
 * through the repository without passing the task each time.
 */
namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Tools;

using Abstractions.Models;
using Abstractions.Repositories;
using Abstractions.Tools;

/// <summary>
/// As a readonly record struct, two accessors are equal when their task and repository references
/// are equal.
/// </summary>
internal readonly record struct BackgroundTaskDataAccessor<TTask, TData>
    : IBackgroundTaskDataAccessor<TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly TTask _task;
    private readonly IBackgroundTaskDataRepository<TTask> _repository;

    public BackgroundTaskDataAccessor(TTask task, IBackgroundTaskDataRepository<TTask> repository)
    {
        this._task = task;
        this._repository = repository;
    }

    /// <summary>
    /// Delegates to the repository's Get with the captured task, so the result follows the
    /// repository's rules for missing tasks and entries.
    /// </summary>
    TModel? IBackgroundTaskDataAccessor<TData>.Get<TModel>() where TModel : class
        => this._repository.Get<TModel>(this._task);
}
