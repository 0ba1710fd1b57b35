namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

public readonly struct BackgroundTaskProcessingResult
{
    private readonly ProcessingResult _result;

    private BackgroundTaskProcessingResult(ProcessingResult result) => _result = result;

    public static BackgroundTaskProcessingResult Fail => new(ProcessingResult.Fail);
    public static BackgroundTaskProcessingResult NeedRetry => new(ProcessingResult.NeedRetry);
    public static BackgroundTaskProcessingResult Success => new(ProcessingResult.Success);

    public bool IsFail => Is(ProcessingResult.Fail);
    public bool IsNeedRetry => Is(ProcessingResult.NeedRetry);
    public bool IsSuccess => Is(ProcessingResult.Success);

    /// <summary>
    /// Flags are ORed, so the order of operands does not matter, and Fail + Success reports both
    /// IsFail and IsSuccess as true.
    /// </summary>
    public static BackgroundTaskProcessingResult operator +(
        BackgroundTaskProcessingResult left,
        BackgroundTaskProcessingResult right)
        => new(left._result | right._result);

    /// <summary>
    /// Lets a plain bool be returned as a result. It never produces NeedRetry.
    /// </summary>
    public static implicit operator BackgroundTaskProcessingResult(bool result)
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
