namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

public readonly struct BackgroundTaskResultContainer
{
    private readonly ProcessingResult _result;

    private BackgroundTaskResultContainer(ProcessingResult result, TimeSpan? delay = null)
    {
        _result = result;
        Delay = delay;
    }

    public static BackgroundTaskResultContainer Fail => new(ProcessingResult.Fail);
    public static BackgroundTaskResultContainer NeedRetry(TimeSpan? delay = null) => new(ProcessingResult.NeedRetry, delay);
    public static BackgroundTaskResultContainer Success => new(ProcessingResult.Success);

    /// <summary>
    /// The delay a retry asks for; null means the process's default delay.
    /// </summary>
    public TimeSpan? Delay { get; }

    public bool IsFail => Is(ProcessingResult.Fail);
    public bool IsNeedRetry => Is(ProcessingResult.NeedRetry);
    public bool IsSuccess => Is(ProcessingResult.Success);

    /// <summary>
    /// Flags are ORed, so the order of operands does not matter, and Fail + Success reports both
    /// IsFail and IsSuccess as true. The left operand's delay is kept, else the right one's.
    /// </summary>
    public static BackgroundTaskResultContainer operator +(
        BackgroundTaskResultContainer left,
        BackgroundTaskResultContainer right)
        => new(left._result | right._result, left.Delay ?? right.Delay);

    /// <summary>
    /// Lets a plain bool be returned as a result. It never produces NeedRetry.
    /// </summary>
    public static implicit operator BackgroundTaskResultContainer(bool result)
    {
        if (result)
        {
            return Success;
        }

        return Fail;
    }

    /// <summary>
    /// A default instance holds no flags, so all three checks return false.
    /// </summary>
    private bool Is(ProcessingResult target) => (_result & target) == target;

    /// <summary>
    /// Each value is a distinct bit, so combined results keep every outcome.
    /// </summary>
    private enum ProcessingResult
    {
        Fail = 1 << 0,
        NeedRetry = 1 << 2,
        Success = 1 << 3,
    }
}
