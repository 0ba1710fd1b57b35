namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

/// <summary>
/// What happens to a task whose handlers fail.
/// </summary>
public enum BackgroundTaskFailPolicy
{
    MoveToEnd,
    MoveToDlq,
}
