// Stand-in for the Cyvatra Mongo library, which no registry serves: the repository and index
// interfaces the background tasks call. InMemoryMongoCrudFactory and InMemoryMongoIndexBuilder
// implement them without a MongoDB server.
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public interface IMongoCrudFactory
{
    IMongoCrudRepository<TDocument> Get<TDocument>();

    Task<IMongoCrudRepository<TDocument>> GetOrCreate<TDocument>();
}

public interface IMongoCrudRepository<TDocument>
{
    /// <summary>
    /// The driver's handle of the collection.
    /// </summary>
    IMongoCollection<TDocument> RawCollection { get; }

    /// <summary>
    /// Gives a document without an id a new ObjectId.
    /// </summary>
    Task<TDocument> AddAsync(TDocument document);

    Task<TDocument> FindAsync(ObjectId id);

    /// <summary>
    /// Applies the update to the stored document in one step, with no other update in between.
    /// </summary>
    Task UpdateAsync(ObjectId id, Action<TDocument> update);
}

// The name is the library's own.
public interface IMongoIndexBuiler
{
    Task CreateTtlIndexAsync<TDocument>(IMongoCollection<TDocument> collection,
        Expression<Func<TDocument, object>> field, TimeSpan ttl);

    Task CreateIndexAsync<TDocument>(IMongoCollection<TDocument> collection,
        Expression<Func<TDocument, object>> field);
}
