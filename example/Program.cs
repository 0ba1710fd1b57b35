// Starts the library in a Generic Host (whose default builder logs to the console): three
// processes, a few tasks each, then what the Mongo stand-in holds.
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Handlers;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Tools;
using Tallenix.Libraries.CSharp.BackgroundTasks.Extensions;
using Tallenix.Libraries.CSharp.RabbitMQ.Abstractions;

var builder = Host.CreateApplicationBuilder(args);
var connections = builder.Configuration;
var mongo = new InMemoryMongoCrudFactory(connections.GetConnectionString("Mongo"));
var indexes = new InMemoryMongoIndexBuilder();
builder.Services.AddSingleton<IRabbitContext>(_ => new RabbitContext(connections.GetConnectionString("RabbitMQ")));
builder.Services.AddSingleton<IDistributedLocker>(_ => new RedisDistributedLocker(connections.GetConnectionString("Redis")));
builder.Services.AddSingleton<IMongoCrudFactory>(mongo);
builder.Services.AddSingleton<IMongoIndexBuiler>(indexes);
builder.Services.AddSingleton<IBugReporter, LoggingBugReporter>();

builder.Services.AddBackgroundProcess<Greeting>(s => Configure(s, "example.greetings"))
    .AddDefaultExecutor().AddHandler<GreetingHandler>();
builder.Services.AddBackgroundProcess<Invoice, InvoiceData>(s => Configure(s, "example.invoices"))
    .AddDefaultExecutor().AddHandler<InvoiceHandler>();
builder.Services.AddBackgroundProcess<Report, ReportData>(s => Configure(s, "example.reports"))
    .AddDefaultExecutorWithAccessor().AddHandler<ReportTitleHandler>().AddHandler<ReportPagesHandler>();

using var host = builder.Build();
var services = host.Services;
await services.GetRequiredService<IMongoCrudFactory>().InitializeBackgroundTaskAttemptsCollectionAsync<Greeting>(
    services.GetRequiredService<IMongoIndexBuiler>(), TimeSpan.FromDays(7));
await host.StartAsync();

await services.GetRequiredService<IBackgroundTaskPlanner<Greeting>>().Publish(new Greeting("Ada"), null);
await services.GetRequiredService<IBackgroundTaskPlanner<Greeting>>().Publish(new Greeting("retry"), null);
await services.GetRequiredService<IBackgroundTaskPlanner<Invoice, InvoiceData>>().Publish(new Invoice(1), new InvoiceData(10m), null);
await services.GetRequiredService<IBackgroundTaskPlanner<Invoice, InvoiceData>>().Publish(new Invoice(2), new InvoiceData(25.5m), null);
await services.GetRequiredService<IBackgroundTaskPlanner<Report, ReportData>>()
    .Publish(new Report("Quarter"), new DetailedReportData("Grace", 12), null);

// Ada 1, retry 3 (its attempts), invoices 2, the report's two handlers 2.
if (!Handled.Calls.Wait(TimeSpan.FromSeconds(60)))
    Console.WriteLine($"Timed out with {Handled.Calls.CurrentCount} handler calls missing.");
await Task.Delay(500); // lets the last attempt record be saved

foreach (var (collection, documents) in mongo.Collections)
    foreach (var attempt in documents)
        Console.WriteLine($"{collection}: task {attempt["Task"]["Uuid"].AsGuid}, data {attempt.GetValue("Data", "none")}, " +
            $"successful {attempt["IsSuccessful"]}, remaining attempts {attempt["RemainingAttempts"]}");
foreach (var index in indexes.Indexes)
    Console.WriteLine($"index on {index.Collection}: {index.Field}, ttl {index.Ttl?.ToString() ?? "none"}");

await host.StopAsync();

static void Configure<TTask>(BackgroundProcessSettings<TTask> settings, string name) where TTask : BackgroundTask
{
    settings.ExchangeName = new(name);
    settings.QueueName = new(name);
    settings.DeadLetterExchangeName = new(name + ".dead");
    settings.IsExecutionEnabled = true;
    settings.IsSavingResultEnabled = true;
    settings.ConsumersQuantity = 2;
    settings.MaxAttemptsBeforeFail = 3;
}

static class Handled
{
    public static readonly CountdownEvent Calls = new(8);

    public static Task<BackgroundTaskResultContainer> Print(string text, BackgroundTaskResultContainer result)
    {
        Console.WriteLine(text);
        Calls.Signal();
        return Task.FromResult(result);
    }
}

public sealed record Greeting(string Name) : BackgroundTask;

public sealed record Invoice(int Number) : BackgroundTask;

public record InvoiceData(decimal Amount) : BackgroundTaskData;

public sealed record Report(string Title) : BackgroundTask;

public record ReportData(string Author) : BackgroundTaskData;

public sealed record DetailedReportData(string Author, int Pages) : ReportData(Author);

public sealed class GreetingHandler : IBackgroundTaskHandler<Greeting>
{
    // "retry" asks for a retry each time, so it ends in the dead-letter queue.
    public Task<BackgroundTaskResultContainer> ProcessAsync(Greeting task) => task.Name == "retry"
        ? Handled.Print($"greeting {task.Uuid}: {task.Name}, asking for a retry in 1 s", BackgroundTaskResultContainer.NeedRetry(TimeSpan.FromSeconds(1)))
        : Handled.Print($"greeting {task.Uuid}: hello, {task.Name}", BackgroundTaskResultContainer.Success);
}

public sealed class InvoiceHandler : IBackgroundTaskHandler<Invoice, InvoiceData>
{
    public Task<BackgroundTaskResultContainer> ProcessAsync(Invoice task, InvoiceData data)
        => Handled.Print($"invoice {task.Number}: amount {data.Amount}", BackgroundTaskResultContainer.Success);
}

public sealed class ReportTitleHandler : IBackgroundTaskWithAccessorHandler<Report, ReportData>
{
    public Task<BackgroundTaskResultContainer> ProcessAsync(Report task, IBackgroundTaskDataAccessor<ReportData> accessor)
        => Handled.Print($"report {task.Title}: by {accessor.Get<ReportData>()?.Author}", BackgroundTaskResultContainer.Success);
}

public sealed class ReportPagesHandler : IBackgroundTaskWithAccessorHandler<Report, ReportData>
{
    public Task<BackgroundTaskResultContainer> ProcessAsync(Report task, IBackgroundTaskDataAccessor<ReportData> accessor)
        => Handled.Print($"report {task.Title}: {accessor.Get<DetailedReportData>()?.Pages} pages", BackgroundTaskResultContainer.Success);
}
