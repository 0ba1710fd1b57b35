// Stand-in for the Cyvatra Mongo library and a MongoDB server, neither of which can be had here:
// collections are kept in memory as BSON documents, so the models' Bson attributes apply, and the
// indexes asked for are recorded. RawCollection is the driver's handle and is never contacted.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Cyvatra.Libraries.CSharp.Extensions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Cyvatra.Libraries.CSharp.Db.Mongo.Repositories.Abstractions;

public sealed class InMemoryMongoCrudFactory : IMongoCrudFactory
{
    private readonly ConcurrentDictionary<Type, object> _repositories = new();
    private readonly Lazy<IMongoDatabase> _database;

    public InMemoryMongoCrudFactory(string? connectionString = null)
    {
        _database = new(() => new MongoClient(connectionString ?? "mongodb://localhost:27017")
            .GetDatabase("background-tasks"));
    }

    /// <summary>
    /// Each collection's documents, as stored, by collection name.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<BsonDocument>> Collections
        => _repositories.Values.Cast<IStoredCollection>().ToDictionary(e => e.Name, e => e.Documents);

    IMongoCrudRepository<TDocument> IMongoCrudFactory.Get<TDocument>() => RepositoryOf<TDocument>();

    Task<IMongoCrudRepository<TDocument>> IMongoCrudFactory.GetOrCreate<TDocument>()
        => Task.FromResult<IMongoCrudRepository<TDocument>>(RepositoryOf<TDocument>());

    private Repository<TDocument> RepositoryOf<TDocument>()
        => (Repository<TDocument>)_repositories.GetOrAdd(typeof(TDocument), _ => new Repository<TDocument>(_database));

    private interface IStoredCollection
    {
        string Name { get; }

        IReadOnlyList<BsonDocument> Documents { get; }
    }

    private sealed class Repository<TDocument> : IMongoCrudRepository<TDocument>, IStoredCollection
    {
        private readonly List<BsonDocument> _documents = new();
        private readonly Lazy<IMongoDatabase> _database;

        public Repository(Lazy<IMongoDatabase> database) => _database = database;

        public string Name => typeof(TDocument).GetTag();

        public IReadOnlyList<BsonDocument> Documents
        {
            get { lock (_documents) return _documents.ToArray(); }
        }

        IMongoCollection<TDocument> IMongoCrudRepository<TDocument>.RawCollection
            => _database.Value.GetCollection<TDocument>(Name);

        Task<TDocument> IMongoCrudRepository<TDocument>.AddAsync(TDocument document)
        {
            // The driver's own way: the class map knows the id member and its generator.
            if (BsonSerializer.LookupSerializer<TDocument>() is IBsonIdProvider ids
                && ids.GetDocumentId(document, out var id, out _, out var generator)
                && generator is not null && generator.IsEmpty(id))
            {
                ids.SetDocumentId(document, generator.GenerateId(null, document));
            }

            lock (_documents) _documents.Add(document.ToBsonDocument());
            return Task.FromResult(document);
        }

        Task<TDocument> IMongoCrudRepository<TDocument>.FindAsync(ObjectId id)
        {
            lock (_documents)
                return Task.FromResult(_documents
                    .Where(e => e["_id"] == id)
                    .Select(e => BsonSerializer.Deserialize<TDocument>(e))
                    .FirstOrDefault()!);
        }

        Task IMongoCrudRepository<TDocument>.UpdateAsync(ObjectId id, Action<TDocument> update)
        {
            lock (_documents)
            {
                var index = _documents.FindIndex(e => e["_id"] == id);
                if (index < 0) return Task.CompletedTask;

                var document = BsonSerializer.Deserialize<TDocument>(_documents[index]);
                update(document);
                _documents[index] = document.ToBsonDocument();
            }

            return Task.CompletedTask;
        }
    }
}

public sealed record MongoIndex(string Collection, string Field, TimeSpan? Ttl);

public sealed class InMemoryMongoIndexBuilder : IMongoIndexBuiler
{
    private readonly ConcurrentQueue<MongoIndex> _indexes = new();

    public IReadOnlyCollection<MongoIndex> Indexes => _indexes.ToArray();

    Task IMongoIndexBuiler.CreateTtlIndexAsync<TDocument>(IMongoCollection<TDocument> collection,
        Expression<Func<TDocument, object>> field, TimeSpan ttl)
        => Record(collection, field, ttl);

    Task IMongoIndexBuiler.CreateIndexAsync<TDocument>(IMongoCollection<TDocument> collection,
        Expression<Func<TDocument, object>> field)
        => Record(collection, field, null);

    private Task Record<TDocument>(IMongoCollection<TDocument> collection,
        Expression<Func<TDocument, object>> field, TimeSpan? ttl)
    {
        // The driver renders the field's path from the class maps, as it would for a server.
        var path = new ExpressionFieldDefinition<TDocument>(field)
            .Render(new RenderArgs<TDocument>(collection.DocumentSerializer, collection.Settings.SerializerRegistry))
            .FieldName;

        _indexes.Enqueue(new MongoIndex(collection.CollectionNamespace.CollectionName, path, ttl));
        return Task.CompletedTask;
    }
}
