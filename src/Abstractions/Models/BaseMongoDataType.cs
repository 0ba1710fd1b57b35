/*
 * Base document type for MongoDB records. It carries an ObjectId key, UTC creation and update
 * times and a deleted flag, and Clone returns a copy through the overridable DeepClone.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Tallenix.Libraries.CSharp.BackgroundTasks.Abstractions.Models;

[Obsolete("This class is obsolete and will remove later in task: PHRM-11052.")]
public class BaseMongoDataType :
    IDataType<ObjectId>,
    ICloneable
{
    private DateTime _createAtSource;
    private DateTime _updatedAtSource;

    public BaseMongoDataType()
    {
        Id = ObjectId.Empty;
        CreatedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        Deleted = false;
    }

    [JsonIgnore]
    [BsonId] public ObjectId Id { get; set; }

    public DateTime CreatedAt
    {
        get => _createAtSource;
        // SpecifyKind only relabels the value as UTC without shifting it, so a local 10:00 is
        // stored as 10:00 UTC. The UpdatedAt setter keeps the same rule.
        set => _createAtSource = DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    [JsonIgnore]
    public DateTime UpdatedAt
    {
        get => _updatedAtSource;
        set => _updatedAtSource = DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    [JsonIgnore] public bool Deleted { get; set; }

    public object Clone()
    {
        return DeepClone();
    }

    /// <summary>
    /// MemberwiseClone gives a shallow copy, so subclasses override this to copy whatever must not
    /// be shared.
    /// </summary>
    protected virtual BaseMongoDataType DeepClone()
    {
        return (BaseMongoDataType)MemberwiseClone();
    }

    public void UpdateData(IDataType update)
    {
    }
}
