/*
 * Holds one run of a TTask as a MongoDB document: the task itself, optional extra BSON data, when
 * the run started and finished, whether it succeeded and how many attempts were left.
 */
using System;
using System.Threading.Tasks;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using static Cyvatra.Libraries.CSharp.Extensions.LinqExtensions;
using System.ComponentModel.DataAnnotations;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

internal sealed class BackgroundTaskAttempt<TTask> : BaseMongoDataType where TTask : BackgroundTask
{
    public BackgroundTaskAttempt() : base() { }

    public TTask Task { get; init; }

    /// <summary>
    /// The field is left out of the stored document while null.
    /// </summary>
    [BsonIgnoreIfNull]
    public BsonDocument? Data { get; set; }

    /// <summary>
    /// Both dates are stored as BSON strings instead of native BSON dates.
    /// </summary>
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset StartDate { get; init; }
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public DateTimeOffset CompletionDate {get; set;}

    public bool IsSuccessful { get; set; }
    public int RemainingAttempts { get; set; }
}
