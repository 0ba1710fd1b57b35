/*
 * Runs the background-task library end to end for the tests. Each TestHost wires one generic host
 * with its own exchange and queue names, plus a broker connection and lock client shared across
 * hosts, an in-memory Mongo factory and a Calls recorder. Handlers and executors record every
 * invocation in Calls, whose Answer delegate decides what each invocation returns. A test
 * registers services, may set Answer, calls StartAsync, and then polls Calls, Attempts or the
 * broker through Wait.UntilAsync. Services must be registered before StartAsync, because the
 * builder is built only there.
 */
using System.Collections.Concurrent;
using System.Text;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Executors;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Executors;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Tests;

public sealed record Job(string Name) : BackgroundTask;

public record JobData(int Value) : BackgroundTaskData;

public sealed record RichJobData(int Value, string Note) : JobData(Value);

/// <summary>
/// One host of the library as a caller joins it, on its own exchange and queue names.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// One connection for the whole run, shared by every host; Queue and TakeAsync each open a
    /// short-lived model on it and dispose it before returning.
    /// </summary>
    private static readonly IConnection Broker = new ConnectionFactory().CreateConnection();
    /// <summary>
    /// The same locker instance is registered in every host, so hosts in one run share it.
    /// </summary>
    private static readonly IDistributedLocker Locker = new RedisDistributedLocker();
    private readonly HostApplicationBuilder _builder = Host.CreateApplicationBuilder();
    private IHost? _host;

    public TestHost(string? name = null)
    {
        // A fresh name keeps each test's exchange and queues apart, and "N" formats the Guid as 32
        // hex digits without hyphens; giving two hosts the same name makes them share one queue.
        Name = name ?? "tests." + Guid.NewGuid().ToString("N");
        // Clearing the providers silences the host's logging, including what LoggingBugReporter
        // writes.
        _builder.Logging.ClearProviders();
        Services.AddSingleton<IRabbitContext>(_ => new RabbitContext());
        Services.AddSingleton(Locker);
        Services.AddSingleton<IMongoCrudFactory>(Mongo);
        Services.AddSingleton<IBugReporter, LoggingBugReporter>();
        // The instance the test reads is the instance injected into handlers and executors,
        // because it is registered as an existing object.
        Services.AddSingleton(Calls);
    }

    public string Name { get; }

    public string DeadLetters => Name + ".dead";

    public Calls Calls { get; } = new();

    public InMemoryMongoCrudFactory Mongo { get; } = new();

    public IServiceCollection Services => _builder.Services;

    /// <summary>
    /// Saved attempts appear under this collection key. Before the first save the key is absent, so
    /// an empty list is returned and polls such as Attempts.Count == 1 simply keep waiting.
    /// </summary>
    public IReadOnlyList<BsonDocument> Attempts
        => Mongo.Collections.GetValueOrDefault("BackgroundTaskAttempt<Job>") ?? Array.Empty<BsonDocument>();

    /// <summary>
    /// Passed as the settings callback. Tests that need other values call it first and then
    /// override fields, so their later assignments win. The 3 attempts here match the
    /// RemainingAttempts of 3 that tests expect on a first attempt record.
    /// </summary>
    public void Configure(BackgroundProcessSettings<Job> settings)
    {
        settings.ExchangeName = new(Name);
        settings.QueueName = new(Name);
        settings.DeadLetterExchangeName = new(DeadLetters);
        settings.DeadLetterMessageExpiration = TimeSpan.FromMinutes(1);
        settings.IsExecutionEnabled = true;
        settings.IsSavingResultEnabled = true;
        settings.ConsumersQuantity = 1;
        settings.MaxAttemptsBeforeFail = 3;
    }

    /// <summary>
    /// A start that throws disposes the host and rethrows, which leaves _host null so DisposeAsync
    /// has nothing to stop.
    /// </summary>
    public async Task<IServiceProvider> StartAsync()
    {
        var host = _builder.Build();
        try
        {
            await host.StartAsync();
        }
        catch
        {
            host.Dispose();
            throw;
        }

        _host = host;
        return host.Services;
    }

    /// <summary>
    /// QueueDeclarePassive only inspects an existing queue, and throws if the queue is missing; its
    /// MessageCount and ConsumerCount let tests check what is left and who is attached.
    /// </summary>
    public static QueueDeclareOk Queue(string name)
    {
        using var model = Broker.CreateModel();
        return model.QueueDeclarePassive(name);
    }

    /// <summary>
    /// The next message of a queue, with its properties.
    /// </summary>
    public static async Task<(BackgroundTaskContainer<Job> Container, IBasicProperties Properties)> TakeAsync(string queue)
    {
        using var model = Broker.CreateModel();
        BasicGetResult? message = null;
        // Polls BasicGet until a message comes or Wait times out. With autoAck the message leaves
        // the queue at once, so each call takes a different message.
        await Wait.UntilAsync(() => (message = model.BasicGet(queue, autoAck: true)) is not null);
        // The body is read as UTF-8 JSON of a container; the ! operators assume that a message
        // arrived and that deserialization gave a non-null result.
        var container = JsonConvert.DeserializeObject<BackgroundTaskContainer<Job>>(Encoding.UTF8.GetString(message!.Body.Span))!;
        return (container, message.BasicProperties);
    }

    public async ValueTask DisposeAsync()
    {
        // A host that never started, or failed to start, has nothing to stop.
        if (_host is null) return;
        await _host.StopAsync();
        _host.Dispose();
    }
}

public static class Wait
{
    /// <summary>
    /// Checks the condition, then the deadline, then sleeps 20 ms, for up to 30 seconds. A
    /// condition that is already true returns at once without any delay.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The awaited outcome did not come.");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// Every handler call of one host; Answer decides each call's result.
/// </summary>
public sealed class Calls
{
    /// <summary>
    /// A concurrent queue because several consumers may record calls at the same time. Entries keep
    /// the order in which they were enqueued, and At is stamped in UTC when the call is recorded.
    /// </summary>
    private readonly ConcurrentQueue<(string Handler, Job Task, object? Data, DateTime At)> _all = new();

    /// <summary>
    /// Read on every call, so a test can replace it before starting the host. An Answer that throws
    /// makes the handler throw, and one that returns an unfinished task holds the handler until the
    /// task completes.
    /// </summary>
    public Func<Job, Task<BackgroundTaskResultContainer>> Answer { get; set; }
        = _ => Task.FromResult(BackgroundTaskResultContainer.Success);

    /// <summary>
    /// Returns a snapshot array, so callers can enumerate or index it while more calls arrive.
    /// </summary>
    public IReadOnlyList<(string Handler, Job Task, object? Data, DateTime At)> All => _all.ToArray();

    /// <summary>
    /// The call is recorded before Answer runs, so an Answer that counts earlier calls already
    /// includes this one; on a task's first call that count is 1.
    /// </summary>
    public Task<BackgroundTaskResultContainer> Add(string handler, Job task, object? data = null)
    {
        _all.Enqueue((handler, task, data, DateTime.UtcNow));
        return Answer(task);
    }

    /// <summary>
    /// Succeeds once at least count calls are recorded; more calls than that are accepted.
    /// </summary>
    public Task WaitForAsync(int count) => Wait.UntilAsync(() => _all.Count >= count);
}

/// <summary>
/// These handlers differ only in the tag they record and, for the data handlers, in the data they
/// pass along.
/// </summary>
public sealed class FirstHandler : IBackgroundTaskHandler<Job>
{
    private readonly Calls _calls;

    public FirstHandler(Calls calls) => _calls = calls;

    public Task<BackgroundTaskResultContainer> ProcessAsync(Job task) => _calls.Add("first", task);
}

public sealed class SecondHandler : IBackgroundTaskHandler<Job>
{
    private readonly Calls _calls;

    public SecondHandler(Calls calls) => _calls = calls;

    public Task<BackgroundTaskResultContainer> ProcessAsync(Job task) => _calls.Add("second", task);
}

public sealed class DataHandler : IBackgroundTaskHandler<Job, JobData>
{
    private readonly Calls _calls;

    public DataHandler(Calls calls) => _calls = calls;

    public Task<BackgroundTaskResultContainer> ProcessAsync(Job task, JobData data) => _calls.Add("data", task, data);
}

public sealed class RichDataAccessorHandler : IBackgroundTaskWithAccessorHandler<Job, JobData>
{
    private readonly Calls _calls;

    public RichDataAccessorHandler(Calls calls) => _calls = calls;

    /// <summary>
    /// Asks the accessor for the data as the derived RichJobData; the accessor test expects it to
    /// come back with Note intact.
    /// </summary>
    public Task<BackgroundTaskResultContainer> ProcessAsync(Job task, IBackgroundTaskDataAccessor<JobData> accessor)
        => _calls.Add("rich", task, accessor.Get<RichJobData>());
}

public sealed class BaseDataAccessorHandler : IBackgroundTaskWithAccessorHandler<Job, JobData>
{
    private readonly Calls _calls;

    public BaseDataAccessorHandler(Calls calls) => _calls = calls;

    public Task<BackgroundTaskResultContainer> ProcessAsync(Job task, IBackgroundTaskDataAccessor<JobData> accessor)
        => _calls.Add("base", task, accessor.Get<JobData>());
}

/// <summary>
/// Runs only the handlers whose type name starts with the task's name; none fits is a failure.
/// </summary>
public sealed class ByNameExecutor : BackgroundTaskExecutorWithFiltering<Job, IBackgroundTaskHandler<Job>>
{
    public ByNameExecutor(BackgroundProcessSettings<Job> settings, IEnumerable<IBackgroundTaskHandler<Job>> handlers,
        IBugReporter reporter, ILogger<ByNameExecutor> logger)
        : base(settings, handlers, reporter, logger)
    {
    }

    /// <summary>
    /// Matches by culture-sensitive prefix of the handler's type name. A task named "Second"
    /// selects SecondHandler and not FirstHandler, and "Nobody" selects no handler.
    /// </summary>
    protected override bool NeedHandle(Job task, IBackgroundTaskHandler<Job> handler)
        => handler.GetType().Name.StartsWith(task.Name);

    /// <summary>
    /// The result used when no handler passes NeedHandle.
    /// </summary>
    protected override BackgroundTaskResultContainer NoHandlersResult => BackgroundTaskResultContainer.Fail;
}

/// <summary>
/// Throws on the first run of a task named "boom": a failure outside the handlers.
/// </summary>
public sealed class ThrowOnceExecutor : IBackgroundTaskExecutor<Job>
{
    private readonly Calls _calls;

    public ThrowOnceExecutor(Calls calls) => _calls = calls;

    async Task<BackgroundTaskResultContainer> IBackgroundTaskExecutor<Job>.ExecuteAsync(Job task)
    {
        var result = await _calls.Add("executor", task);
        // Add has already recorded this run, so on the first run of "boom" the count for its Uuid
        // is 1 and the executor throws. A redelivery of the same task counts 2 and returns
        // Answer's result.
        if (task.Name == "boom" && _calls.All.Count(e => e.Task.Uuid == task.Uuid) == 1)
            throw new InvalidOperationException("boom");

        return result;
    }
}
