/*
 * Maps a slash path onto a MongoDB collection and its path ids, and implements collection
 * operations on top of it. AddAsync and Document pass work to DocumentReference with this path and
 * database. SetFieldsAsync writes fields straight to every document whose _pathIds match the path.
 * DeleteAsync reuses SetFieldsAsync to flag documents as removed without creating any, so deletion
 * is a soft flag. The Query base receives the same path and database.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using DB = MongoDB.Driver.Builders<MongoDB.Bson.BsonDocument>;


namespace Selrivo.Core.Database.MongoCast;

internal class CollectionReference : Query, ICollectionReference
{
    private Google.Cloud.Firestore.CollectionReference _collectionReference;
    private IMongoDatabase _mongoDatabase;
    /// <summary>
    /// Static, so ids keep increasing across every CollectionReference in the process, not just per
    /// instance.
    /// </summary>
    private static readonly object _addIdLock = new object();
    private static long _lastAddId;

    public CollectionReference(string path, IMongoDatabase mongoDatabase) : base(path, mongoDatabase)
    {
        _mongoDatabase = mongoDatabase;

    }


    public string Id => throw new NotImplementedException();

    public string Path => _path;

    public Task AddAsync(Dictionary<string, object?> dic)
    {

        // The id is the current local time in ticks, raised past the last id given here, so two
        // adds within the same tick still get different ids.
        string Id;
        // For example, if the last id was 500 and Ticks reads 500 again, the new id becomes 501.
        lock (_addIdLock) Id = (_lastAddId = Math.Max(DateTime.Now.Ticks, _lastAddId + 1)).ToString();
        DocumentReference document = new DocumentReference(this._path, Id, _mongoDatabase);
        return document.SetAsync(dic);
    }

    public IDocumentReference Document(string id)
    {
        return new DocumentReference(_path, id, _mongoDatabase);
    }

    public async Task<IWriteResult> DeleteAsync()
    {
       // DontCreateOption turns upsert off, so only existing documents at this path get flagged.
       return   await SetFieldsAsync(new RemovedFlag<bool>(true),new DocumentReference.DontCreateOption());
    }

    
    public async Task<IWriteResult> SetFieldsAsync(object documentData, SetOptions? options = null, CancellationToken cancellationToken = default)
    {

        bool allowCreate = true;
        if (options != null)
        {
            // No other SetOptions value changes anything, so upsert stays on for them.
            if (options is DocumentReference.DontCreateOption) allowCreate = false;

        }
        var reg = MongoUtil.ConvertPathToMongoRegister(_path);
        if (reg.HasWildcard)
        {
            throw new InvalidOperationException($"Escrita com curinga '*' nao e permitida: {_path}");
        }

        // Round-trips through JSON so any object becomes a BsonDocument. Data that serializes to
        // {} returns here with nothing written.
        var bson = BsonSerializer.Deserialize<BsonDocument>(JsonConvert.SerializeObject(documentData));
        if (bson.ElementCount == 0)
        {
            return new WriteResult();
        }

        try
        {
            var filterBuilder = Builders<BsonDocument>.Filter;
            var filter = filterBuilder.Empty;
            if (reg.PathIds.Any())
            {
                // Matches documents whose _pathIds equal the path's ordered id array. With no ids,
                // the empty filter matches every document in the collection.
                filter &= filterBuilder.Eq(
                    "_pathIds",
                    BsonArray.Create(reg.PathIds.Select(x => x.Value).ToArray()));
            }

            var updateItems = new List<UpdateDefinition<BsonDocument>>();
            SelrivoDebugger.Instance.Log(DebugTag.Database, $"Salvando campos especificos {bson.Elements.Count()}: " + _path, _path, _path);
            bool removed = false;
            foreach (var element in bson.Elements)
            {
                SelrivoDebugger.Instance.Log(DebugTag.Repository, element.Name + ": " + element.Value.ToString(), _path, _path);

                if (element.Name == "_removed")
                    removed = element.Value.AsBoolean;
                else
                    updateItems.Add(Builders<BsonDocument>.Update.Set(element.Name, element.Value));
            }
            // Always written, so an update without _removed sets it to false and restores a
            // removed document.
            updateItems.Add(Builders<BsonDocument>.Update.Set("_removed", removed));
            var update = Builders<BsonDocument>.Update.Combine(updateItems);
            // Updates every matched document. When upsert is on and nothing matches, one document
            // is inserted.
            var updateResult = _mongoDatabase.GetCollection<BsonDocument>(reg.CollectionName).UpdateMany(filter, update, new UpdateOptions { IsUpsert = allowCreate }); ;

            SelrivoDebugger.Instance.Log(DebugTag.Repository, $"Resultado campos especificos  {bson.Elements.Count()}: " + updateResult.ToString(), _path, _path);
        }
        catch (Exception err)
        {

            throw;
        }
        return new WriteResult();
    }



}
