// Stand-in for the Tallenix RabbitMQ library, which no registry serves: the interfaces the
// background tasks call, with only the members they call. RabbitContext implements them.
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;

public interface IRabbitContext
{
    /// <summary>
    /// An exchange with a queue bound to it.
    /// </summary>
    IRabbitChannel CreateChannel(RabbitExchangeName exchangeName, RabbitQueueName queueName);

    IRabbitQueue CreateQueue(string queueName);

    /// <summary>
    /// An exchange whose messages are kept in a queue of its own name.
    /// </summary>
    IRabbitExchange Create(string exchangeName);
}

public interface IRabbitChannel : IRabbitQueue
{
    void Publish<TMessage>(TMessage message, TimeSpan? delay);
}

public interface IRabbitQueue
{
    void Consume<TMessage>(int consumersQuantity, Func<TMessage, Task<RabbitMessageProcessingResult>> action);
}

public interface IRabbitExchange
{
    /// <summary>
    /// A zero ttl keeps the message until it is taken.
    /// </summary>
    void Publish<TMessage>(TMessage message, TimeSpan ttl);
}
