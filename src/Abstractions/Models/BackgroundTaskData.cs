using MongoDB.Bson;
using Newtonsoft.Json;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// Base of the data that travels with a task.
/// </summary>
public abstract record BackgroundTaskData
{
    [JsonIgnore] public ObjectId TaskId { get; set; }
}
