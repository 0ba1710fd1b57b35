// Stand-in for the Tallenix RabbitMQ library, which no registry serves: its name and result types.
namespace Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;

public sealed record RabbitExchangeName(string Value);

public sealed record RabbitQueueName(string Value);

public enum RabbitMessageProcessingResult
{
    /// <summary>Acked.</summary>
    Processed,
    /// <summary>Handed back to the queue.</summary>
    NeedReQueue,
    /// <summary>Dropped.</summary>
    CantBeProcessed,
}
