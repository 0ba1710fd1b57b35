// Stand-in for the Cyvatra Redis library, which no registry serves: the distributed lock
// interfaces the background tasks call. RedisDistributedLocker implements them.
namespace Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;

public interface IDistributedLocker
{
    /// <summary>
    /// The lock's key is made of the given parts.
    /// </summary>
    Task<IDistributedLock> CreateLockAsync(TimeSpan expiry, params string[] keyParts);
}

/// <summary>
/// Disposing a lock releases it, if it was taken.
/// </summary>
public interface IDistributedLock : IDisposable
{
    /// <summary>
    /// True when another holder has the lock.
    /// </summary>
    bool IsFailed { get; }
}
