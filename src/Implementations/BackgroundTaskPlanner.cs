/*
 * Two planners put new tasks onto the task queue, one with attached data of type TData and one
 * without. Each logs at debug level and passes the task and the optional delay to the queue, which
 * wraps it in a container with the configured attempt budget. Each then returns the same task in
 * an already completed Task, because the publish itself is synchronous.
 */
using System;
using System.Threading.Tasks;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.Logging;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

internal sealed class BackgroundTaskPlanner<TTask, TData> : IBackgroundTaskPlanner<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IBackgroundTaskQueue<TTask> _queue;
    private readonly ILogger<BackgroundTaskPlanner<TTask, TData>> _logger;

    public BackgroundTaskPlanner(
        BackgroundProcessSettings<TTask> settings,
        IBackgroundTaskQueue<TTask> queue,
        ILogger<BackgroundTaskPlanner<TTask, TData>> logger)
    {
        _settings = settings;
        _queue = queue;
        _logger = logger;
    }

    /// <summary>
    /// Nothing is awaited: the queue call runs before the method returns, and any exception from it
    /// is thrown straight to the caller rather than carried inside the returned Task.
    /// </summary>
    Task<TTask> IBackgroundTaskPlanner<TTask, TData>.Publish(TTask task, TData data, TimeSpan? delay)
    {
        _logger.LogDebug("Notify queue about new background task {BackgroundTaskName} #{BackgroundTaskUuid} with data {DataType}.",
            _settings.TaskName, task.Uuid, typeof(TData).GetTag());

        _queue.Publish(task, data, delay);

        return Task.FromResult(task);
    }
}

internal sealed class BackgroundTaskPlanner<TTask> : IBackgroundTaskPlanner<TTask> where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IBackgroundTaskQueue<TTask> _queue;
    private readonly ILogger<BackgroundTaskPlanner<TTask>> _logger;

    public BackgroundTaskPlanner(
        BackgroundProcessSettings<TTask> settings,
        IBackgroundTaskQueue<TTask> queue,
        ILogger<BackgroundTaskPlanner<TTask>> logger)
    {
        _settings = settings;
        _queue = queue;
        _logger = logger;
    }

    /// <summary>
    /// A null delay is passed through unchanged, and the queue substitutes the delay from settings.
    /// </summary>
    Task<TTask> IBackgroundTaskPlanner<TTask>.Publish(TTask task, TimeSpan? delay)
    {
        _logger.LogDebug("Notify queue about new background task {BackgroundTaskName} #{BackgroundTaskUuid}.",
            _settings.TaskName, task.Uuid);

        _queue.Publish(task, delay);

        return Task.FromResult(task);
    }
}
