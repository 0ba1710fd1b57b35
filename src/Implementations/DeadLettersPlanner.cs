/*
 * Publishes task containers to an optional dead letter exchange. The exchange is created once in
 * the constructor. When DeadLetterExchangeName is null, no exchange exists and Publish only logs.
 * A dead letter name equal to the main exchange name makes construction throw ArgumentException.
 */
namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

using Abstractions;
using Abstractions.Models;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;
using Microsoft.Extensions.Logging;

internal sealed class DeadLettersPlanner<TTask> : IDeadLettersPlanner<TTask>
    where TTask : BackgroundTask
{
    private readonly BackgroundProcessSettings<TTask> _settings;
    private readonly IRabbitExchange? _exchange;
    private readonly ILogger<DeadLettersPlanner<TTask>> _logger;

    public DeadLettersPlanner(
        BackgroundProcessSettings<TTask> settings,
        IRabbitContext context,
        ILogger<DeadLettersPlanner<TTask>> logger)
    {
        _settings = settings;
        _exchange = Create(settings, context);
        _logger = logger;
    }

    void IDeadLettersPlanner<TTask>.Publish(BackgroundTaskContainer<TTask> container)
    {
        // Uuid is read with ?. so a container without a task still logs, with a null Uuid.
        _logger.LogDebug(
            "Publish in dead letter exchange background task {BackgroundTaskName} #{BackgroundTaskUuid}.",
            this._settings.TaskName,
            container.Task?.Uuid);

        // Each dead letter message gets DeadLetterMessageExpiration as its TTL. With no exchange
        // configured, nothing is published.
        this._exchange?.Publish(container, ttl: _settings.DeadLetterMessageExpiration);
    }

    /// <summary>
    /// The null case is matched first, so the later arms can read .Value safely. The name
    /// comparison is exact string equality, and the exchange is created only when the name is set
    /// and differs.
    /// </summary>
    private static IRabbitExchange? Create(BackgroundProcessSettings<TTask> settings, IRabbitContext context)
        => settings.DeadLetterExchangeName switch
        {
            null => null,
            { Value: var deadLetterExchangeName } when deadLetterExchangeName == settings.ExchangeName.Value =>
                throw new ArgumentException(
                    message: "Name of the dead letter exchange must not match the name of the exchange.",
                    paramName: nameof(settings.DeadLetterExchangeName)),
            _ => context.Create(settings.DeadLetterExchangeName.Value),
        };
}
