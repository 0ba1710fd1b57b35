/*
 * Exercises the library against a RabbitMQ broker and Redis on localhost, one behaviour per test.
 * Each test makes its own TestHost, registers a background process with an executor and handlers,
 * and starts the host. It then publishes through the planner resolved from that host and polls
 * recorded handler calls, saved attempt records or broker queues until the expected outcome shows
 * or Wait times out. Settings come from TestHost.Configure, with per-test overrides applied after
 * it.
 */
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using StackExchange.Redis;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Extensions;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Tests;

/// <summary>
/// One test a job of ../shared/JOBS.md, through RabbitMQ and Redis on this machine.
/// </summary>
public class JobTests
{
    private static BackgroundTaskResultContainer Success => BackgroundTaskResultContainer.Success;

    [Fact]
    public async Task PlainProcess_ReachesEveryHandlerOnceAndAcks()
    {
        var host = new TestHost();
        host.Services.AddBackgroundProcess<Job>(host.Configure)
            .AddDefaultExecutor().AddHandler<FirstHandler>().AddHandler<SecondHandler>();
        // The host is stopped when this block ends, before the queue is checked below.
        await using (host)
        {
            var services = await host.StartAsync();
            var task = await services.GetRequiredService<IBackgroundTaskPlanner<Job>>().Publish(new Job("plain"), null);

            // One call per handler is expected.
            await host.Calls.WaitForAsync(2);
            // Also waits for the saved attempt, so the message has been fully handled before the
            // asserts run.
            await Wait.UntilAsync(() => host.Attempts.Count == 1);
            // Sorting the tags makes the check independent of which handler ran first.
            Assert.Equal(new[] { "first", "second" }, host.Calls.All.Select(e => e.Handler).Order());
            Assert.All(host.Calls.All, e => Assert.Equal(task.Uuid, e.Task.Uuid));
        }

        // Closing the host's connection would hand an unacked message back to the queue.
        Assert.Equal(0u, TestHost.Queue(host.Name).MessageCount);
    }

    [Fact]
    public async Task ProcessWithData_HandsDataOnAndFailsWithout()
    {
        await using var host = new TestHost();
        // MoveToDlq sends a failed task straight to the dead-letter exchange instead of retrying
        // it.
        host.Services.AddBackgroundProcess<Job, JobData>(s =>
            {
                host.Configure(s);
                s.FailPolicy = BackgroundTaskFailPolicy.MoveToDlq;
            })
            .AddDefaultExecutor().AddHandler<DataHandler>();
        var planner = (await host.StartAsync()).GetRequiredService<IBackgroundTaskPlanner<Job, JobData>>();

        await planner.Publish(new Job("with"), new JobData(7), null);
        // Null data; the test expects this task to fail without reaching the handler, so only the
        // "with" call is ever recorded.
        var without = await planner.Publish(new Job("without"), null!, null);

        var (deadLetter, _) = await TestHost.TakeAsync(host.DeadLetters);
        Assert.Equal(without.Uuid, deadLetter.Task.Uuid);
        // After a single failed attempt, the dead letter carries 2, one less than the configured
        // 3.
        Assert.Equal(2, deadLetter.RemainingAttempts);
        await host.Calls.WaitForAsync(1);
        var call = Assert.Single(host.Calls.All);
        Assert.Equal("with", call.Task.Name);
        Assert.Equal(new JobData(7), call.Data);
    }

    [Fact]
    public async Task AccessorHandlers_ReadDataAsDerivedTypes()
    {
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job, JobData>(host.Configure)
            .AddDefaultExecutorWithAccessor().AddHandler<BaseDataAccessorHandler>().AddHandler<RichDataAccessorHandler>();
        var services = await host.StartAsync();

        // Published as a RichJobData through a planner typed for JobData.
        await services.GetRequiredService<IBackgroundTaskPlanner<Job, JobData>>()
            .Publish(new Job("accessor"), new RichJobData(3, "note"), null);

        await host.Calls.WaitForAsync(2);
        var data = host.Calls.All.ToDictionary(e => e.Handler, e => e.Data);
        // IsType checks the exact type, so the base handler must receive a plain JobData with
        // Value 3, not the derived record that was published.
        Assert.Equal(3, Assert.IsType<JobData>(data["base"]).Value);
        Assert.Equal(new RichJobData(3, "note"), data["rich"]);
    }

    [Fact]
    public async Task OwnExecutor_PicksHandlersAndFallsBackToNoHandlersResult()
    {
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job>(s =>
            {
                host.Configure(s);
                // With MoveToDlq the NoHandlersResult failure of "Nobody" goes to the dead letters
                // rather than back to the queue.
                s.FailPolicy = BackgroundTaskFailPolicy.MoveToDlq;
            })
            .AddExecutor<ByNameExecutor>().AddHandler<FirstHandler>().AddHandler<SecondHandler>();
        var planner = (await host.StartAsync()).GetRequiredService<IBackgroundTaskPlanner<Job>>();

        // Selects only SecondHandler by prefix.
        await planner.Publish(new Job("Second"), null);
        var unhandled = await planner.Publish(new Job("Nobody"), null);

        Assert.Equal(unhandled.Uuid, (await TestHost.TakeAsync(host.DeadLetters)).Container.Task.Uuid);
        await host.Calls.WaitForAsync(1);
        Assert.Equal("second", Assert.Single(host.Calls.All).Handler);
    }

    [Fact]
    public async Task RetryAndFail_RepublishWithOneAttemptLessThenDeadLetter()
    {
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job>(host.Configure).AddDefaultExecutor().AddHandler<FirstHandler>();
        // The first "retry" call asks for a retry after 700 ms, and the second call succeeds
        // because Add has already counted it as 2. Every "fail" call throws.
        host.Calls.Answer = task => task.Name switch
        {
            "retry" when host.Calls.All.Count(e => e.Task.Name == "retry") == 1
                => Task.FromResult(BackgroundTaskResultContainer.NeedRetry(TimeSpan.FromMilliseconds(700))),
            "fail" => throw new InvalidOperationException("handler failure"),
            _ => Task.FromResult(Success),
        };
        var planner = (await host.StartAsync()).GetRequiredService<IBackgroundTaskPlanner<Job>>();

        await planner.Publish(new Job("retry"), null);
        await host.Calls.WaitForAsync(2);
        var retries = host.Calls.All.Select(e => e.At).ToArray();
        // 650 ms leaves slack below the requested 700 ms for timer and clock granularity.
        Assert.True(retries[1] - retries[0] >= TimeSpan.FromMilliseconds(650));
        await Wait.UntilAsync(() => host.Attempts.Count == 2);
        // One record per delivery: 3 on the first delivery and 2 after the retry has used an
        // attempt.
        Assert.Equal(new[] { 3, 2 }, host.Attempts.Select(e => e["RemainingAttempts"].AsInt32));

        var failing = await planner.Publish(new Job("fail"), null);
        var (deadLetter, properties) = await TestHost.TakeAsync(host.DeadLetters);
        Assert.Equal(failing.Uuid, deadLetter.Task.Uuid);
        // The task is dead-lettered with 0 attempts left after three throwing calls. Expiration is
        // the one minute from Configure, written in milliseconds as a string.
        Assert.Equal(0, deadLetter.RemainingAttempts);
        Assert.Equal("60000", properties.Expiration);
        Assert.Equal(3, host.Calls.All.Count(e => e.Task.Name == "fail"));
    }

    [Fact]
    public async Task DeadLetterExchangeNamedLikeTheExchange_IsRefusedAtStart()
    {
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job>(s =>
            {
                host.Configure(s);
                // Gives the dead-letter exchange the same name as the main exchange, which the
                // test expects to be refused with an ArgumentException.
                s.DeadLetterExchangeName = new(host.Name);
            })
            .AddDefaultExecutor().AddHandler<FirstHandler>();

        // StartAsync disposes the failed host before the exception reaches the assertion.
        await Assert.ThrowsAsync<ArgumentException>(host.StartAsync);
    }

    /// <summary>
    /// Runs every critical-fail policy against ThrowOnceExecutor, which throws only on the first
    /// run of "boom".
    /// </summary>
    [Theory]
    [InlineData(BackgroundTaskCriticalFailPolicy.Retry)]
    [InlineData(BackgroundTaskCriticalFailPolicy.MoveToEnd)]
    [InlineData(BackgroundTaskCriticalFailPolicy.MoveToDlq)]
    [InlineData(BackgroundTaskCriticalFailPolicy.Ignore)]
    public async Task CriticalFailure_FollowsThePolicy(BackgroundTaskCriticalFailPolicy policy)
    {
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job>(s =>
            {
                host.Configure(s);
                s.CriticalFailPolicy = policy;
            })
            .AddExecutor<ThrowOnceExecutor>();
        var planner = (await host.StartAsync()).GetRequiredService<IBackgroundTaskPlanner<Job>>();

        var boom = await planner.Publish(new Job("boom"), null);
        // One consumer takes one message at a time: once the next task is saved, the first is settled.
        await planner.Publish(new Job("next"), null);
        // BsonValue compared with a string by ==, through the Bson library's implicit conversion.
        await Wait.UntilAsync(() => host.Attempts.Any(e => e["Task"]["Name"] == "next"));

        var boomAttempts = host.Attempts.Where(e => e["Task"]["Uuid"].AsGuid == boom.Uuid)
            .Select(e => e["RemainingAttempts"].AsInt32).ToArray();
        switch (policy)
        {
            case BackgroundTaskCriticalFailPolicy.Retry:
                // Retry redelivers "boom" without spending an attempt, so both of its records show
                // 3.
                Assert.Equal(new[] { 3, 3 }, boomAttempts);
                break;
            case BackgroundTaskCriticalFailPolicy.MoveToEnd:
                // MoveToEnd republishes "boom" behind "next", so its second record, with 2, may
                // come after "next" is saved; waiting for three records covers that.
                await Wait.UntilAsync(() => host.Attempts.Count == 3);
                Assert.Equal(new[] { 3, 2 }, host.Attempts.Where(e => e["Task"]["Name"] == "boom")
                    .Select(e => e["RemainingAttempts"].AsInt32));
                break;
            case BackgroundTaskCriticalFailPolicy.MoveToDlq:
                Assert.Equal(new[] { 3 }, boomAttempts);
                Assert.Equal(boom.Uuid, (await TestHost.TakeAsync(host.DeadLetters)).Container.Task.Uuid);
                break;
            default:
                // Ignore leaves a single record and nothing in the dead-letter queue.
                Assert.Equal(new[] { 3 }, boomAttempts);
                Assert.Equal(0u, TestHost.Queue(host.DeadLetters).MessageCount);
                break;
        }
    }

    [Fact]
    public async Task AttemptRecords_StoreEachDeliveryAndAskForIndexes()
    {
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job, JobData>(host.Configure).AddDefaultExecutor().AddHandler<DataHandler>();
        var services = await host.StartAsync();
        var indexes = new InMemoryMongoIndexBuilder();

        // Initialises the collection with a one-hour expiry. The builder is expected to record a
        // TTL index on CreatedAt and then a plain index on Task.Uuid, in that order.
        await host.Mongo.InitializeBackgroundTaskAttemptsCollectionAsync<Job>(indexes, TimeSpan.FromHours(1));
        var task = await services.GetRequiredService<IBackgroundTaskPlanner<Job, JobData>>()
            .Publish(new Job("saved"), new JobData(5), null);

        await Wait.UntilAsync(() => host.Attempts.Count == 1);
        var attempt = host.Attempts[0];
        Assert.Equal(task.Uuid, attempt["Task"]["Uuid"].AsGuid);
        // The stored task must carry a non-empty ObjectId as _id.
        Assert.NotEqual(ObjectId.Empty, attempt["Task"]["_id"].AsObjectId);
        Assert.Equal(5, attempt["Data"]["Value"].AsInt32);
        // The dates are stored as strings and parsed back for the comparison.
        Assert.True(DateTimeOffset.Parse(attempt["StartDate"].AsString) <= DateTimeOffset.Parse(attempt["CompletionDate"].AsString));
        Assert.True(attempt["IsSuccessful"].AsBoolean);
        Assert.Equal(3, attempt["RemainingAttempts"].AsInt32);
        Assert.Equal(
            new[] { new MongoIndex("BackgroundTaskAttempt<Job>", "CreatedAt", TimeSpan.FromHours(1)),
                new MongoIndex("BackgroundTaskAttempt<Job>", "Task.Uuid", null) },
            indexes.Indexes);
    }

    [Fact]
    public async Task StartSwitch_DisabledConsumesNothingUntilForced()
    {
        // Both hosts get this name, so the forced host consumes the message left by the disabled
        // one.
        var name = "tests." + Guid.NewGuid().ToString("N");
        await using (var disabled = new TestHost(name))
        {
            disabled.Services.AddBackgroundProcess<Job>(s =>
                {
                    disabled.Configure(s);
                    s.IsExecutionEnabled = false;
                })
                .AddDefaultExecutor().AddHandler<FirstHandler>();
            var services = await disabled.StartAsync();
            await services.GetRequiredService<IBackgroundTaskPlanner<Job>>().Publish(new Job("waiting"), null);

            await Wait.UntilAsync(() => TestHost.Queue(name).MessageCount == 1);
            // Single requires exactly one BackgroundService. A null ExecuteTask means its
            // ExecuteAsync was never started, so no consumer ran.
            Assert.Null(services.GetServices<IHostedService>().OfType<BackgroundService>().Single().ExecuteTask);
            Assert.Empty(disabled.Calls.All);
        }

        await using var forced = new TestHost(name);
        forced.Services.AddBackgroundProcess<Job>(s =>
            {
                forced.Configure(s);
                s.IsExecutionEnabled = false;
            })
            .AddDefaultExecutor().AddHandler<FirstHandler>();
        // With the forced runner, the second host consumes even though IsExecutionEnabled is
        // false.
        forced.Services.AddForcedRunner<Job>();
        await forced.StartAsync();

        await forced.Calls.WaitForAsync(1);
        Assert.Equal("waiting", Assert.Single(forced.Calls.All).Task.Name);
    }

    [Fact]
    public async Task HeldLock_AcksTheSecondDeliveryWithoutRunningHandlers()
    {
        // The handler awaits this task, so the first delivery stays inside its lock until the task
        // is released.
        var release = new TaskCompletionSource<BackgroundTaskResultContainer>();
        await using var host = new TestHost();
        host.Services.AddBackgroundProcess<Job>(s =>
            {
                host.Configure(s);
                // Two consumers let the second copy be taken while the first is still blocked.
                s.ConsumersQuantity = 2;
                s.LockLifetime = TimeSpan.FromSeconds(40);
            })
            .AddDefaultExecutor().AddHandler<FirstHandler>();
        host.Calls.Answer = _ => release.Task;
        var planner = (await host.StartAsync()).GetRequiredService<IBackgroundTaskPlanner<Job>>();

        var task = new Job("twice");
        try
        {
            await planner.Publish(task, null);
            // The same Job, and so the same Uuid, is published twice.
            await planner.Publish(task, null);

            // One saved attempt but a single call means the second delivery was settled without
            // running the handler while the first still waited.
            await Wait.UntilAsync(() => host.Attempts.Count == 1 && host.Calls.All.Count == 1);
            using var redis = await ConnectionMultiplexer.ConnectAsync("localhost");
            // The lock key is "Job:" plus the Uuid; its TTL must lie between 30 and 40 s under the
            // 40 s lifetime.
            var expiry = await redis.GetDatabase().KeyTimeToLiveAsync($"Job:{task.Uuid}");
            Assert.InRange(expiry!.Value, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(40));
        }
        finally
        {
            // Released in finally, so the blocked handler can finish and the host can stop even
            // when an assertion fails.
            release.SetResult(Success);
        }

        await Wait.UntilAsync(() => host.Attempts.Count == 2);
        Assert.Single(host.Calls.All);
        // Both records, including the delivery that skipped the handlers, are marked successful.
        Assert.All(host.Attempts, e => Assert.True(e["IsSuccessful"].AsBoolean));
    }

    [Fact]
    public async Task QueuesAndConsumers_FollowTheSettings()
    {
        await using var host = new TestHost();
        var extra = host.Name + ".extra";
        host.Services.AddBackgroundProcess<Job>(s =>
            {
                host.Configure(s);
                s.ConsumersQuantity = 2;
                // The main queue name is listed again with the extra one, and both are expected to
                // end up with two consumers.
                s.AdditionalQueueNames = new RabbitMQ.Abstractions.Models.RabbitQueueName[] { new(host.Name), new(extra) };
                s.Delay = TimeSpan.FromMilliseconds(700);
            })
            .AddDefaultExecutor().AddHandler<FirstHandler>();
        var services = await host.StartAsync();

        // The additional queues start consuming after the main one.
        await Wait.UntilAsync(() => TestHost.Queue(extra).ConsumerCount == 2);
        Assert.Equal(2u, TestHost.Queue(host.Name).ConsumerCount);

        var published = DateTime.UtcNow;
        await services.GetRequiredService<IBackgroundTaskPlanner<Job>>().Publish(new Job("delayed"), null);
        await host.Calls.WaitForAsync(1);
        // The 700 ms Delay holds back delivery; 650 ms leaves slack below it.
        Assert.True(host.Calls.All[0].At - published >= TimeSpan.FromMilliseconds(650));

        // Publishes a raw container with 1 attempt through a channel made for the extra queue,
        // bypassing the planner; the handler receiving "extra" shows that queue's consumers run
        // handlers.
        services.GetRequiredService<IRabbitContext>().CreateChannel(new(host.Name + ".feed"), new(extra))
            .Publish(new BackgroundTaskContainer<Job>(new Job("extra"), 1), null);
        await host.Calls.WaitForAsync(2);
        Assert.Equal("extra", host.Calls.All[1].Task.Name);
    }
}
