using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// Base of every task type. The Id belongs to Mongo and does not travel through the queue; the
/// Uuid identifies the task everywhere else.
/// </summary>
public abstract record BackgroundTask
{
    [JsonIgnore]
    [BsonId] public ObjectId Id { get; set; }

    public Guid Uuid { get; init; } = Guid.NewGuid();

    public DateTimeOffset? StartDate { get; set; }

    public DateTimeOffset? CompletionDate { get; set; }

    public bool IsSuccessful { get; set; }

    public bool IsStarted => StartDate is not null;

    public bool IsCompleted => CompletionDate is not null;

    /// <summary>
    /// Gives the task an Id when it has none, as it has not after a trip through the queue.
    /// </summary>
    public virtual void PrepareForSavingToMongo()
    {
        if (Id == ObjectId.Empty)
            Id = ObjectId.GenerateNewId();
    }
}
