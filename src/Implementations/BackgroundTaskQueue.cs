/*
 * Wraps a RabbitMQ channel for one task type. Publishing goes to the main exchange and queue named
 * in settings, while consuming attaches the same handler to the main queue and to any configured
 * additional queues. Tasks are wrapped in containers built with MaxAttemptsBeforeFail before
 * sending, and a missing delay falls back to the delay from settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;
using Microsoft.IdentityModel.Tokens;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

internal sealed class BackgroundTaskQueue<TTask> : IBackgroundTaskQueue<TTask> where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IRabbitChannel _channel;
    private readonly IReadOnlyCollection<IRabbitQueue> _additionalQueues;
    /// <summary>
    /// Explicit interface members can't be called on this directly, so this reference lets the task
    /// overloads forward to the container overload.
    /// </summary>
    private readonly IBackgroundTaskQueue<TTask> self;

    public BackgroundTaskQueue(
        BackgroundProcessSettings<TTask> settings,
        IRabbitContext context)
    {
        _settings = settings;
        _channel = context.CreateChannel(settings.ExchangeName, settings.QueueName);
        // ToArray runs the lazy iterator once here, so the additional queues are created at
        // construction and not again on each Consume.
        _additionalQueues = CreateAdditionalQueues(context, settings.QueueName, settings.AdditionalQueueNames).ToArray();
        self = this;
    }

    void IBackgroundTaskQueue<TTask>.Publish(TTask task, TimeSpan? delay)
    {
        var container = new BackgroundTaskContainer<TTask>(task, _settings.MaxAttemptsBeforeFail);
        self.Publish(container, delay);
    }

    void IBackgroundTaskQueue<TTask>.Publish(TTask task, BackgroundTaskData data, TimeSpan? delay)
    {
        var container = new BackgroundTaskContainer<TTask>(task, data, _settings.MaxAttemptsBeforeFail);
        self.Publish(container, delay);
    }

    void IBackgroundTaskQueue<TTask>.Publish(BackgroundTaskContainer<TTask> container, TimeSpan? delay)
    {
        _channel.Publish(container, delay ?? _settings.Delay);
    }

    void IBackgroundTaskQueue<TTask>.Consume(
        int consumersQuantity,
        Func<BackgroundTaskContainer<TTask>, Task<RabbitMessageProcessingResult>> action)
    {
        // Every queue gets the same consumersQuantity and handler: with 4 consumers and two
        // additional queues, the value 4 is passed three times. Additional queues are only
        // consumed here and are never published to.
        _channel.Consume(consumersQuantity, action);

        foreach (var additionalQueue in _additionalQueues)
        {
            additionalQueue.Consume(consumersQuantity, action);
        }
    }

    private static IEnumerable<IRabbitQueue> CreateAdditionalQueues(
        IRabbitContext context,
        RabbitQueueName mainQueueName,
        IEnumerable<RabbitQueueName> additionalQueueNames)
    {
        // Создаём дополнительные очереди.
        if (additionalQueueNames.IsNullOrEmpty()) yield break;
        
        foreach (var additionalQueueName in additionalQueueNames)
        {
            // A name equal to the main queue is skipped so that queue is not consumed twice;
            // repeated additional names are not filtered.
            if(mainQueueName.Value == additionalQueueName.Value)
                continue;
            
            yield return context.CreateQueue(additionalQueueName.Value);
        }
    }
}
