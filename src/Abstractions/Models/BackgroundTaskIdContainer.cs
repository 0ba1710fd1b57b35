using MongoDB.Bson;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// Overrides the ID that the background task instance 
/// operates under to be an <see cref="ObjectId"/>. 
/// </summary>
/// <typeparam name="TTask">The background task type.</typeparam>
internal class BackgroundTaskIdContainer<TTask>
    where TTask : BackgroundTask
{
    /// <summary>
    /// Sets the <see cref="RawId"/> to <see cref="string.Empty"/>.
    /// </summary>
    public BackgroundTaskIdContainer()
    {
        RawId = string.Empty;
    }

    /// <summary>
    /// Sets the <see cref="RawId"/> to the string representation 
    /// of the task ID.
    /// </summary>
    /// <param name="task">The background task.</param>
    public BackgroundTaskIdContainer(TTask task)
    {
        // The text form of the task ID is stored so that BuildObjectId can parse it back.
        RawId = task.Id.ToString();
    }

    /// <summary>
    /// The string representation of the background 
    /// task ID.
    /// </summary>
    public string RawId { get; set; }

    /// <summary>
    /// The type name for the background task type.
    /// </summary>
    public string Type
    {
        get => typeof(TTask).Name;
    }

    /// <summary>
    /// The type namespace for the background task type.
    /// </summary>
    public string TypeNamespace
    {
        // The null-forgiving operator assumes TTask is declared inside a namespace; for a type in
        // the global namespace this returns null.
        get => typeof(TTask).Namespace!;
    }

    /// <summary>
    /// Builds the ObjectId from the <see cref="RawId"/> property.
    /// </summary>
    /// <returns>An <see cref="ObjectId"/>.</returns>
    public ObjectId BuildObjectId()
    {
        // new ObjectId(string) parses a 24-digit hex string and throws on anything else, so an
        // instance built with the parameterless constructor, whose RawId is empty, fails here
        // until RawId is set.
        return new ObjectId(RawId);
    }
}
