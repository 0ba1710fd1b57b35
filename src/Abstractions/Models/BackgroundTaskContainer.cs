using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// The message that goes through the queue: the task, its data as JSON and the attempts it has
/// left.
/// </summary>
public record BackgroundTaskContainer<TTask> where TTask : BackgroundTask
{
    public BackgroundTaskContainer(TTask task, int remainingAttempts)
        : this(task, (JObject?)null, remainingAttempts)
    {
    }

    public BackgroundTaskContainer(TTask task, BackgroundTaskData? data, int remainingAttempts)
        : this(task, data is null ? null : JObject.FromObject(data), remainingAttempts)
    {
    }

    [JsonConstructor]
    public BackgroundTaskContainer(TTask task, JObject? data, int remainingAttempts)
    {
        Task = task;
        Data = data;
        RemainingAttempts = remainingAttempts;
    }

    public TTask Task { get; init; }

    public JObject? Data { get; init; }

    public int RemainingAttempts { get; set; }

    public bool NoAttempts => RemainingAttempts <= 0;

    public string Type => typeof(TTask).Name;

    public string TypeNamespace => typeof(TTask).Namespace!;
}
