using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;

internal interface IBackgroundTaskLocker<TTask> where TTask : BackgroundTask
{
    Task<IDistributedLock> IssueLockAsync(TTask task, TimeSpan expiry);
}
