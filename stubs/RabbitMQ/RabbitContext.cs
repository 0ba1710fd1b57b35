// Stand-in for the Tallenix RabbitMQ library, which no registry serves: it hands on to the
// RabbitMQ.Client package and a RabbitMQ server, with JSON bodies. A channel is a fanout exchange
// with a queue bound to it; a delayed message waits in a TTL queue that dead-letters it back into
// the exchange.
using System.Text;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions.Models;

namespace Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;

public sealed class RabbitContext : IRabbitContext, IDisposable
{
    private readonly IConnection _connection;
    // A model is not safe to share between threads, so declaring and publishing take turns.
    private readonly IModel _model;

    public RabbitContext(string? connectionString = null)
    {
        var factory = new ConnectionFactory
        {
            Uri = new Uri(connectionString ?? "amqp://guest:guest@localhost:5672/"),
            DispatchConsumersAsync = true,
        };
        _connection = factory.CreateConnection();
        _model = _connection.CreateModel();
    }

    IRabbitChannel IRabbitContext.CreateChannel(RabbitExchangeName exchangeName, RabbitQueueName queueName)
    {
        DeclareBoundQueue(exchangeName.Value, queueName.Value);
        return new Endpoint(this, exchangeName.Value, queueName.Value);
    }

    IRabbitQueue IRabbitContext.CreateQueue(string queueName)
    {
        lock (_model) _model.QueueDeclare(queueName, durable: true, exclusive: false, autoDelete: false);
        return new Endpoint(this, string.Empty, queueName);
    }

    IRabbitExchange IRabbitContext.Create(string exchangeName)
    {
        DeclareBoundQueue(exchangeName, exchangeName);
        return new Endpoint(this, exchangeName, exchangeName);
    }

    void IDisposable.Dispose() => _connection.Dispose();

    private void DeclareBoundQueue(string exchangeName, string queueName)
    {
        lock (_model)
        {
            _model.ExchangeDeclare(exchangeName, ExchangeType.Fanout, durable: true);
            _model.QueueDeclare(queueName, durable: true, exclusive: false, autoDelete: false);
            _model.QueueBind(queueName, exchangeName, string.Empty);
        }
    }

    private void Publish<TMessage>(string exchangeName, TMessage message, TimeSpan? delay, TimeSpan? ttl)
    {
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        lock (_model)
        {
            var properties = _model.CreateBasicProperties();
            properties.Persistent = true;
            properties.ContentType = "application/json";
            if (ttl > TimeSpan.Zero)
                properties.Expiration = ((long)ttl.Value.TotalMilliseconds).ToString();

            if (delay > TimeSpan.Zero)
            {
                var milliseconds = (long)delay.Value.TotalMilliseconds;
                var delayQueue = $"{exchangeName}.delay.{milliseconds}";
                _model.QueueDeclare(delayQueue, durable: true, exclusive: false, autoDelete: false,
                    arguments: new Dictionary<string, object>
                    {
                        ["x-message-ttl"] = milliseconds,
                        ["x-dead-letter-exchange"] = exchangeName,
                        ["x-expires"] = milliseconds + 60_000,
                    });
                _model.BasicPublish(string.Empty, delayQueue, properties, body);
                return;
            }

            _model.BasicPublish(exchangeName, string.Empty, properties, body);
        }
    }

    private void Consume<TMessage>(string queueName, int consumersQuantity,
        Func<TMessage, Task<RabbitMessageProcessingResult>> action)
    {
        for (var i = 0; i < consumersQuantity; i++)
        {
            var model = _connection.CreateModel();
            model.BasicQos(0, 1, false);
            var consumer = new AsyncEventingBasicConsumer(model);
            consumer.Received += async (_, delivery) =>
            {
                var message = JsonConvert.DeserializeObject<TMessage>(Encoding.UTF8.GetString(delivery.Body.Span))!;
                switch (await action(message))
                {
                    case RabbitMessageProcessingResult.Processed:
                        model.BasicAck(delivery.DeliveryTag, multiple: false);
                        break;
                    case RabbitMessageProcessingResult.NeedReQueue:
                        model.BasicNack(delivery.DeliveryTag, multiple: false, requeue: true);
                        break;
                    default:
                        model.BasicNack(delivery.DeliveryTag, multiple: false, requeue: false);
                        break;
                }
            };
            model.BasicConsume(queueName, autoAck: false, consumer);
        }
    }

    /// <summary>
    /// One exchange and its queue, seen as a channel, a queue or an exchange.
    /// </summary>
    private sealed class Endpoint : IRabbitChannel, IRabbitExchange
    {
        private readonly RabbitContext _context;
        private readonly string _exchangeName;
        private readonly string _queueName;

        public Endpoint(RabbitContext context, string exchangeName, string queueName)
        {
            _context = context;
            _exchangeName = exchangeName;
            _queueName = queueName;
        }

        void IRabbitChannel.Publish<TMessage>(TMessage message, TimeSpan? delay)
            => _context.Publish(_exchangeName, message, delay, ttl: null);

        void IRabbitExchange.Publish<TMessage>(TMessage message, TimeSpan ttl)
            => _context.Publish(_exchangeName, message, delay: null, ttl);

        void IRabbitQueue.Consume<TMessage>(int consumersQuantity,
            Func<TMessage, Task<RabbitMessageProcessingResult>> action)
            => _context.Consume(_queueName, consumersQuantity, action);
    }
}
