// Stand-in for the Cyvatra Redis library, which no registry serves: it hands on to the
// StackExchange.Redis package and a Redis server. A lock is a key taken with LockTake for its
// expiry and released with LockRelease.
using StackExchange.Redis;

namespace Cyvatra.Libraries.CSharp.Db.Redis.Abstractions.DistributedLocks;

public sealed class RedisDistributedLocker : IDistributedLocker
{
    private readonly IDatabase _database;

    public RedisDistributedLocker(string? connectionString = null)
    {
        _database = ConnectionMultiplexer.Connect(connectionString ?? "localhost:6379").GetDatabase();
    }

    async Task<IDistributedLock> IDistributedLocker.CreateLockAsync(TimeSpan expiry, params string[] keyParts)
    {
        var key = string.Join(":", keyParts);
        var token = Guid.NewGuid().ToString();
        var isTaken = await _database.LockTakeAsync(key, token, expiry);

        return new Lock(_database, key, token, isTaken);
    }

    private sealed class Lock : IDistributedLock
    {
        private readonly IDatabase _database;
        private readonly string _key;
        private readonly string _token;
        private readonly bool _isTaken;

        public Lock(IDatabase database, string key, string token, bool isTaken)
        {
            _database = database;
            _key = key;
            _token = token;
            _isTaken = isTaken;
        }

        bool IDistributedLock.IsFailed => !_isTaken;

        void IDisposable.Dispose()
        {
            // Only the holder's token releases the key.
            if (_isTaken)
                _database.LockRelease(_key, _token);
        }
    }
}
