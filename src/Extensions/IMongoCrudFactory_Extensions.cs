/*
 * Prepares the MongoDB collection of attempts for one task type. It gets or creates the collection
 * through the factory, adds a TTL index on CreatedAt so that entries expire after ttl, and adds an
 * index on the task's Uuid.
 */
using Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;
using Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;
using MongoDB.Driver;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Extensions;

public static class IMongoCrudFactory_Extensions
{
	public static async Task InitializeBackgroundTaskAttemptsCollectionAsync<TTask>(
		this IMongoCrudFactory factory,
		IMongoIndexBuiler indexBuilder,
		TimeSpan ttl)
	where TTask : BackgroundTask
	{
		var attempts = (await factory
			.GetOrCreate<BackgroundTaskAttempt<TTask>>())
			.RawCollection;

		await indexBuilder.CreateTtlIndexAsync(attempts, a => a.CreatedAt, ttl);

		await indexBuilder.CreateIndexAsync(attempts, a => a.Task.Uuid);
	}
}
