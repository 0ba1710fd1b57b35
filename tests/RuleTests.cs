/*
 * Checks result arithmetic and the supervisor's decisions in-process, without a broker. Each case
 * builds a supervisor directly over a lock that never fails and an executor that returns one fixed
 * result. It then feeds a container with a chosen number of remaining attempts and reads the
 * result the supervisor settles on. The last test also saves an attempt for a container without a
 * task into an in-memory store.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Reports;
using Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;
using Microsoft.Extensions.Logging.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Executors;
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations;
using Tallenix.Libraries.CSharp.BackgroundTasks.Implementations.Repositories;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Tests;

/// <summary>
/// The rules the jobs rest on, without a broker.
/// </summary>
public class RuleTests
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(5);

    [Fact]
    public void Results_CombineFlagsAndKeepADelay()
    {
        // + merges flags: Success plus NeedRetry keeps both flags and the retry's 5 s delay.
        // Adding a 1 s retry to it still leaves 5 s.
        var retry = BackgroundTaskResultContainer.Success + BackgroundTaskResultContainer.NeedRetry(Delay);
        Assert.True(retry.IsSuccess && retry.IsNeedRetry && !retry.IsFail);
        Assert.Equal(Delay, retry.Delay);
        Assert.Equal(Delay, (retry + BackgroundTaskResultContainer.NeedRetry(TimeSpan.FromSeconds(1))).Delay);

        // A bool converts to a result, true to Success and false to Fail. Fail + true carries both
        // flags and no delay.
        var mixed = BackgroundTaskResultContainer.Fail + true;
        Assert.True(mixed.IsFail && mixed.IsSuccess && !mixed.IsNeedRetry);
        Assert.Null(mixed.Delay);
        BackgroundTaskResultContainer failed = false;
        Assert.True(failed.IsFail && !failed.IsSuccess);
    }

    [Fact]
    public async Task Supervisor_AppliesRetryPolicyWhileAttemptsRemain()
    {
        var retry = BackgroundTaskResultContainer.NeedRetry(Delay);

        // With one attempt left a retry stands with its delay kept, even when it is combined with
        // Fail.
        var retried = await SuperviseAsync(retry, remainingAttempts: 1);
        Assert.True(retried.IsNeedRetry);
        Assert.Equal(Delay, retried.Delay);
        Assert.True((await SuperviseAsync(retry + BackgroundTaskResultContainer.Fail, remainingAttempts: 1)).IsNeedRetry);

        // At zero attempts left the retry becomes a failure.
        var spent = await SuperviseAsync(retry, remainingAttempts: 0);
        Assert.True(spent.IsFail && !spent.IsNeedRetry);

        // RetryPolicy MoveToDlq turns a retry into a failure even though an attempt remains.
        var refused = await SuperviseAsync(retry, remainingAttempts: 1, s => s.RetryPolicy = BackgroundTaskRetryPolicy.MoveToDlq);
        Assert.True(refused.IsFail && !refused.IsNeedRetry);
    }

    [Fact]
    public async Task Supervisor_AppliesFailPolicyWhileAttemptsRemain()
    {
        // Under the default fail policy, a failure with an attempt left becomes a retry with no
        // delay.
        var retried = await SuperviseAsync(BackgroundTaskResultContainer.Fail, remainingAttempts: 1);
        Assert.True(retried.IsNeedRetry && !retried.IsFail);
        Assert.Null(retried.Delay);

        var spent = await SuperviseAsync(BackgroundTaskResultContainer.Fail, remainingAttempts: 0);
        Assert.True(spent.IsFail && !spent.IsNeedRetry);

        var dropped = await SuperviseAsync(BackgroundTaskResultContainer.Fail, remainingAttempts: 1,
            s => s.FailPolicy = BackgroundTaskFailPolicy.MoveToDlq);
        Assert.True(dropped.IsFail && !dropped.IsNeedRetry);

        // Success is kept even when no attempts remain.
        Assert.True((await SuperviseAsync(BackgroundTaskResultContainer.Success, remainingAttempts: 0)).IsSuccess);
    }

    [Fact]
    public async Task ContainerWithoutTask_FailsAndLeavesNoAttempt()
    {
        var executor = new FixedExecutor(BackgroundTaskResultContainer.Success);
        // A container whose task is null.
        var container = new BackgroundTaskContainer<Job>(null!, 1);

        var result = await Supervisor(new BackgroundProcessSettings<Job>(), executor).ProcessAsync(container);

        Assert.True(result.IsFail);
        // The supervisor fails the container before the executor is ever run.
        Assert.Equal(0, executor.Runs);

        var mongo = new Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions.InMemoryMongoCrudFactory();
        IBackgroundTaskAttemptsService<Job> attempts = new BackgroundTaskAttemptsService<Job>(mongo,
            new LoggingBugReporter(NullLogger<LoggingBugReporter>.Instance), NullLogger<BackgroundTaskBackgroundService<Job>>.Instance);
        // Saving an attempt for that container is expected to write nothing to any collection.
        await attempts.SaveAsync(container, BackgroundTaskAttemptDto.Start(1).Complete(false));
        Assert.All(mongo.Collections.Values, Assert.Empty);
    }

    private static Task<BackgroundTaskResultContainer> SuperviseAsync(BackgroundTaskResultContainer executed,
        int remainingAttempts, Action<BackgroundProcessSettings<Job>>? configure = null)
    {
        var settings = new BackgroundProcessSettings<Job>();
        configure?.Invoke(settings);
        return Supervisor(settings, new FixedExecutor(executed))
            .ProcessAsync(new BackgroundTaskContainer<Job>(new Job("rule"), remainingAttempts));
    }

    private static IBackgroundTaskSupervisor<Job> Supervisor(BackgroundProcessSettings<Job> settings,
        IBackgroundTaskExecutor<Job> executor)
        => new BackgroundTaskSupervisor<Job>(settings, new FreeLocker(), new BackgroundTaskDataRepository<Job>(),
            executor, NullLogger<BackgroundTaskSupervisor<Job>>.Instance);

    /// <summary>
    /// Returns the same result on every call and counts its calls in Runs.
    /// </summary>
    private sealed class FixedExecutor : IBackgroundTaskExecutor<Job>
    {
        private readonly BackgroundTaskResultContainer _result;

        public FixedExecutor(BackgroundTaskResultContainer result) => _result = result;

        public int Runs { get; private set; }

        Task<BackgroundTaskResultContainer> IBackgroundTaskExecutor<Job>.ExecuteAsync(Job task)
        {
            Runs++;
            return Task.FromResult(_result);
        }
    }

    /// <summary>
    /// Hands itself out as the lock. IsFailed is always false and Dispose does nothing, so every
    /// task is treated as locked.
    /// </summary>
    private sealed class FreeLocker : IBackgroundTaskLocker<Job>, IDistributedLock
    {
        Task<IDistributedLock> IBackgroundTaskLocker<Job>.IssueLockAsync(Job task, TimeSpan expiry)
            => Task.FromResult<IDistributedLock>(this);

        bool IDistributedLock.IsFailed => false;

        void IDisposable.Dispose()
        {
        }
    }
}
