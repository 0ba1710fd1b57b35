/*
 * Records one attempt of a background task in Mongo. SaveAsync is the only entry point: AddAsync
 * skips containers with no task, Create builds the stored model from a copy of the task plus the
 * attempt's dates, success flag and remaining count, and the repository inserts it. An exception
 * from that path is sent to the bug reporter and logged, not rethrown, so a failed save does not
 * fail the caller.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Extensions;
using Tallenix.Libraries.CSharp.Logging.Tools.Delegates;
using Newtonsoft.Json.Linq;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;

internal sealed class BackgroundTaskAttemptsService<TTask> : IBackgroundTaskAttemptsService<TTask>
    where TTask : BackgroundTask
{
    private readonly IMongoCrudRepository<BackgroundTaskAttempt<TTask>> _repository;
    private readonly IBugReporter _reporter;

    private readonly ILogger<BackgroundTaskBackgroundService<TTask>> _logger;
    private readonly Logger _w;
    private readonly Logger _t;
    /// <summary>
    /// The tag and the logger category both use the hosted service type rather than this class, so
    /// reports from here are grouped with that service's.
    /// </summary>
    private readonly string _tag = typeof(BackgroundTaskBackgroundService<TTask>).GetTag();

    public BackgroundTaskAttemptsService(
        IMongoCrudFactory factory,
        IBugReporter reporter,
        ILogger<BackgroundTaskBackgroundService<TTask>> logger)
    {
        _repository = factory.Get<BackgroundTaskAttempt<TTask>>();
        _reporter = reporter;

        _logger = logger;
        _w = logger.WarningDelegate();
        _t = logger.TraceDelegate();
    }

    async Task IBackgroundTaskAttemptsService<TTask>.SaveAsync(BackgroundTaskContainer<TTask> container,
        BackgroundTaskAttemptDto attempt)
    {
        // A lost attempt record therefore shows up only in the reporter and the error log.
        try
        {
            await AddAsync(container, attempt);
        }
        catch (Exception exception)
        {
            await _reporter.ProcessExceptionAsync(_tag, exception,
                $"Problem with adding background task result: {container.Type} #{container.Task.Uuid}.");
            _logger.LogError(exception, "Problem with adding background task result: {BackgroundTaskName} #{BackgroundTaskUuid}.",
                container.Type, container.Task.Uuid);
        }
    }

    private async Task AddAsync(BackgroundTaskContainer<TTask> container, BackgroundTaskAttemptDto attempt)
    {
        _t("Checking task.");
        if (container.Task is null)
        {
            _w("Not found task in container for {Type} in {Namespace}.", container.Type, container.TypeNamespace);
            return;
        }

        _t("Creating attempt model.");
        var attemptForSaving = Create(container.Task, container.Data, attempt);

        _t("Saving attempt.");
        await _repository.AddAsync(attemptForSaving);
    }

    private static BackgroundTaskAttempt<TTask> Create(TTask task, JObject? data, BackgroundTaskAttemptDto attempt)
    {
        // The with expression runs the record's clone, so the copy keeps its runtime type and the
        // cast back to TTask holds; PrepareForSavingToMongo then changes the copy, not the
        // instance the container holds.
        var preparedTask = (TTask)((BackgroundTask)task with { });
        preparedTask.PrepareForSavingToMongo();

        return new BackgroundTaskAttempt<TTask>
        {
            Task = preparedTask,
            Data = ConvertToDocument(data),
            StartDate = attempt.StartDate,
            CompletionDate = attempt.CompletionDate,
            IsSuccessful = attempt.IsSuccessful,
            RemainingAttempts = attempt.RemainingAttempts
        };
    }

    /// <summary>
    /// Converts by round-tripping through JSON text: Newtonsoft writes the JObject out and the
    /// Mongo serializer parses it back as a BsonDocument. A null input stays null, so Data is
    /// stored empty.
    /// </summary>
    internal static BsonDocument? ConvertToDocument(JObject? data)
    {
        if (data is null)
            return null;

        return BsonSerializer.Deserialize<BsonDocument>(JsonConvert.SerializeObject(data));
    }
}
