namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// What happens to a task when an exception escapes outside its handlers.
/// </summary>
public enum BackgroundTaskCriticalFailPolicy
{
    Retry,
    MoveToEnd,
    MoveToDlq,
    Ignore,
}
