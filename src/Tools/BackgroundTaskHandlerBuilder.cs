/*
 * Last step of the chain: AddHandler registers a handler as transient and returns the same
 * builder, so several handlers can be chained one after another.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Tools;

public class BackgroundTaskHandlerBuilder<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly IServiceCollection _services;

    internal BackgroundTaskHandlerBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public BackgroundTaskHandlerBuilder<TTask, TData> AddHandler<TService>()
        where TService : class, IBackgroundTaskHandler<TTask, TData>
    {
        // Repeated calls add registrations rather than replace them, so every handler added stays
        // resolvable as a collection.
        _services.AddTransient<IBackgroundTaskHandler<TTask, TData>, TService>();

        return this;
    }
}

public class BackgroundTaskHandlerBuilder<TTask> where TTask : BackgroundTask
{
    private readonly IServiceCollection _services;

    internal BackgroundTaskHandlerBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public BackgroundTaskHandlerBuilder<TTask> AddHandler<TService>()
        where TService : class, IBackgroundTaskHandler<TTask>
    {
        // Same as the two-type form, for handlers that take only the task.
        _services.AddTransient<IBackgroundTaskHandler<TTask>, TService>();

        return this;
    }
}
