/*
 * Handler builder for the accessor path: AddHandler registers each handler as transient under the
 * accessor handler interface and returns this builder for further chaining.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Tools;

public class BackgroundTaskWithAccessorHandlerBuilder<TTask, TData>
    where TTask : BackgroundTask
    where TData : BackgroundTaskData
{
    private readonly IServiceCollection _services;

    internal BackgroundTaskWithAccessorHandlerBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public BackgroundTaskWithAccessorHandlerBuilder<TTask, TData> AddHandler<TService>()
        where TService : class, IBackgroundTaskWithAccessorHandler<TTask, TData>
    {
        // Handlers added here are not resolvable through the plain handler interface.
        _services.AddTransient<IBackgroundTaskWithAccessorHandler<TTask, TData>, TService>();

        return this;
    }
}
