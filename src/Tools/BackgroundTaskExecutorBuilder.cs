/*
 * Second step of the fluent registration chain: each builder registers one executor for the task
 * type as transient and returns the handler builder matching the chosen shape. The two-type
 * builder can also pick the accessor flavour, which leads to the accessor handler builder instead.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Executors;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Executors;
using Microsoft.Extensions.DependencyInjection;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Tools;

public class BackgroundTaskExecutorBuilder<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly IServiceCollection _services;

    internal BackgroundTaskExecutorBuilder(IServiceCollection services)
    {
        _services = services;
    }

    /// <summary>
    /// Uses AddTransient, not TryAdd, so a second call adds another registration; resolving a
    /// single executor then yields the last one added.
    /// </summary>
    public BackgroundTaskHandlerBuilder<TTask, TData> AddExecutor<TService>()
        where TService : class, IBackgroundTaskExecutor<TTask>
    {
        _services.AddTransient<IBackgroundTaskExecutor<TTask>, TService>();

        return new BackgroundTaskHandlerBuilder<TTask, TData>(_services);
    }

    /// <summary>
    /// Shortcut that registers the library's default executor for task and data.
    /// </summary>
    public BackgroundTaskHandlerBuilder<TTask, TData> AddDefaultExecutor()
    {
        return AddExecutor<DefaultBackgroundTaskExecutor<TTask, TData>>();
    }

    // ----------------------------------------- WithAccessor -----------------------------------------------
    public BackgroundTaskWithAccessorHandlerBuilder<TTask, TData> AddExecutorWithAccessor<TService>()
        where TService : class, IBackgroundTaskExecutor<TTask>
    {
        // Registration is the same as in AddExecutor; only the returned builder differs, which
        // steers handlers to the accessor handler interface.
        _services.AddTransient<IBackgroundTaskExecutor<TTask>, TService>();

        return new BackgroundTaskWithAccessorHandlerBuilder<TTask, TData>(_services);
    }

    public BackgroundTaskWithAccessorHandlerBuilder<TTask, TData> AddDefaultExecutorWithAccessor()
    {
        return AddExecutorWithAccessor<DefaultBackgroundTaskWithAccessorExecutor<TTask, TData>>();
    }
}

public class BackgroundTaskExecutorBuilder<TTask> where TTask : BackgroundTask
{
    private readonly IServiceCollection _services;

    internal BackgroundTaskExecutorBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public BackgroundTaskHandlerBuilder<TTask> AddExecutor<TService>()
        where TService : class, IBackgroundTaskExecutor<TTask>
    {
        _services.AddTransient<IBackgroundTaskExecutor<TTask>, TService>();

        return new BackgroundTaskHandlerBuilder<TTask>(_services);
    }

    /// <summary>
    /// Default executor for tasks without a data type.
    /// </summary>
    public BackgroundTaskHandlerBuilder<TTask> AddDefaultExecutor()
    {
        return AddExecutor<DefaultBackgroundTaskExecutor<TTask>>();
    }
}
