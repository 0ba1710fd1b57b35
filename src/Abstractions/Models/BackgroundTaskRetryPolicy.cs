namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// What happens to a task whose handler asks for a retry.
/// </summary>
public enum BackgroundTaskRetryPolicy
{
    MoveToEnd,
    MoveToDlq,
}
