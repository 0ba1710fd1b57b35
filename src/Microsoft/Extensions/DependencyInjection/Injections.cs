/*
 * Registers a background process for one task type in the service container. Both
 * AddBackgroundProcess overloads store the settings, add the planner for their shape (task only,
 * or task with data) and the shared services, then return an executor builder so an executor and
 * handlers are added by chaining. AddForcedRunner may be called before or after them.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Repositories;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Repositories;
using Tallenix.Libraries.CSharp.BackgroundTasks.Tools;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

public static class Injections
{
    public static BackgroundTaskExecutorBuilder<TTask> AddBackgroundProcess<TTask>(this IServiceCollection services,
        Action<BackgroundProcessSettings<TTask>>? buildAction)
        where TTask : BackgroundTask
    {
        AddSettings(services, buildAction);

        // Only the planner differs between the overloads; this one takes no data type.
        services.AddTransient<IBackgroundTaskPlanner<TTask>, BackgroundTaskPlanner<TTask>>();
        services.AddCommonServices<TTask>();

        return new BackgroundTaskExecutorBuilder<TTask>(services);
    }

    public static BackgroundTaskExecutorBuilder<TTask, TData> AddBackgroundProcess<TTask, TData>(
        this IServiceCollection services,
        Action<BackgroundProcessSettings<TTask>>? buildAction)
        where TTask : BackgroundTask
        where TData : BackgroundTaskData
    {
        AddSettings(services, buildAction);

        // The data-typed planner; the rest of the registration matches the task-only overload.
        services.AddTransient<IBackgroundTaskPlanner<TTask, TData>, BackgroundTaskPlanner<TTask, TData>>();
        services.AddCommonServices<TTask>();

        return new BackgroundTaskExecutorBuilder<TTask, TData>(services);
    }

    /// <summary>
    /// Adds a runner reporting NeedStart as true; AddCommonServices adds its runner reporting false
    /// only when none is registered, so this one wins before or after the registration.
    /// </summary>
    public static void AddForcedRunner<TTask>(this IServiceCollection services) where TTask : BackgroundTask
    {
        services.AddSingleton<IBackgroundForcedRunner<TTask>>(_ => new BackgroundForcedRunner<TTask>(needStart: true));
    }

    private static void AddSettings<TTask>(this IServiceCollection services,
        Action<BackgroundProcessSettings<TTask>>? buildAction)
        where TTask : BackgroundTask
    {
        var settings = new BackgroundProcessSettings<TTask>();

        // buildAction runs at once, at registration time, on a fresh instance; a null action
        // leaves the defaults. The singleton factory then returns that same object on every
        // resolve.
        buildAction?.Invoke(settings);

        services.AddSingleton(_ => settings);
    }

    private static void AddCommonServices<TTask>(this IServiceCollection services) where TTask : BackgroundTask
    {
        services.AddHostedService<BackgroundTaskBackgroundService<TTask>>();

        // Lifetimes differ: supervisor, attempts service and locker are new per resolve, the data
        // repository lives per scope, and the queue and dead letters planner are one instance per
        // container, shared by all their users.
        services.AddTransient<IBackgroundTaskSupervisor<TTask>, BackgroundTaskSupervisor<TTask>>();
        services.AddScoped<IBackgroundTaskDataRepository<TTask>, BackgroundTaskDataRepository<TTask>>();
        // Default runner with NeedStart false, unless AddForcedRunner came first.
        services.TryAddSingleton<IBackgroundForcedRunner<TTask>>(_ => new BackgroundForcedRunner<TTask>(needStart: false));
        services.AddTransient<IBackgroundTaskAttemptsService<TTask>, BackgroundTaskAttemptsService<TTask>>();
        services.AddTransient<IBackgroundTaskLocker<TTask>, BackgroundTaskLocker<TTask>>();
        services.AddSingleton<IBackgroundTaskQueue<TTask>, BackgroundTaskQueue<TTask>>();
        services.AddSingleton<IDeadLettersPlanner<TTask>, DeadLettersPlanner<TTask>>();
    }
}
