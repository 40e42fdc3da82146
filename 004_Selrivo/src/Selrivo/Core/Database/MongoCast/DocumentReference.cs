/*
 * Maps one document, addressed by a slash-separated collection path plus an id, onto a MongoDB
 * collection. MongoUtil.ConvertPathToMongoRegister turns path and id into a collection name, a
 * document id and ancestor ids, and every read and write filters on that document id plus, when
 * ancestors exist, the ancestor id array stored as _pathIds. Deletion is soft: DeleteAsync sets
 * _removed through SetFieldsAsync without upserting, and Exists, snapshots and UnsetFieldsAsync
 * skip documents marked removed. Writes serialize the input object with Json.NET into a
 * BsonDocument and apply it as one combined set of per-field $set operations. Change listening is
 * handed to a shared SelrivoMongo instance.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.MongoCast
{
    internal class DocumentReference : IDocumentReference
    {
        /// <summary>
        /// The id segment exactly as passed in, separate from the DocId the register derives from
        /// it.
        /// </summary>
        public string _id { get; private set; }
        IMongoDatabase _mongoDatabase;
        string _path;
        public DocumentReference(string path, string id, IMongoDatabase mongoDatabase)
        {
            _path = path;
            _id = id;

            // A null database leaves the field at its default null; nothing here replaces it
            // later.
            if (mongoDatabase != null)
            {
                this._mongoDatabase = mongoDatabase;
            }

        }

        /// <summary>
        /// Synchronous check: true once the cursor yields at least one document, so a soft-deleted
        /// document reads as missing.
        /// </summary>
        public bool Exists
        {

            get
            {

                var retorno = false;

                using (var cursor = BuildFind().ToCursor())
                {
                    while (cursor.MoveNext())
                    {
                        foreach (var document in cursor.Current)
                        {
                            retorno = true;
                        }
                    }
                }

                return retorno;
            }
        }
        /// <summary>
        /// Shared by Exists and both snapshot methods. With ancestors, the _pathIds term asks for
        /// the stored array to equal the ancestor ids in order, so the same DocId under another
        /// parent does not match.
        /// </summary>
        IFindFluent<BsonDocument, BsonDocument> BuildFind()
        {

            MongoRegister register = MongoUtil.ConvertPathToMongoRegister(_path, _id);

            var collection = _mongoDatabase.GetCollection<BsonDocument>(register.CollectionName);

            var builder = Builders<BsonDocument>.Filter;

            var filter = builder.Eq("_id", register.DocId);


            if (register.PathIds.Any())
            {
                filter = filter & builder.Eq("_pathIds", BsonArray.Create(register.PathIds.Select(x => x.Value).ToArray()));
            }

            // Documents without a _removed field still pass, since Ne also matches a missing
            // field.
            filter = filter & builder.Ne("_removed", true);

            return collection.Find(filter);
        }
        public ICollectionReference Collection(string path)
        {


            // The child path is this document's path, its id and the given name joined by '/',
            // e.g. "users", "u1" and "orders" give "users/u1/orders".
            return new CollectionReference(_path + "/" + _id + "/" + path, _mongoDatabase);


        }

        public async Task<IWriteResult> DeleteAsync()
        {

            // DontCreateOption turns off upsert, so deleting a document that was never stored
            // writes nothing, while a stored one keeps all its fields and only gains _removed
            // true.
            await SetFieldsAsync(new { _removed = true }, new DontCreateOption());

            return new WriteResult();


        }
        /// <summary>
        /// Keeps the last document the cursor returns; when nothing matches, DocumentSnapshot
        /// receives null.
        /// </summary>
        public async Task<IDocumentSnapshot> GetSnapshotAsync()
        {

            var find = BuildFind();

            List<BsonDocument> localList = new List<BsonDocument>();
            BsonDocument resultDoc = null; ;
            using (var cursor = await find.ToCursorAsync())
            {
                while (await cursor.MoveNextAsync())
                {
                    foreach (var document in cursor.Current)
                    {
                        resultDoc = document;

                    }
                }
            }

            return new DocumentSnapshot(resultDoc);

        }

        public async Task<IDocumentSnapshot> GetSnapshotSpecificFieldsAsync(string[] fields)
        {

            // Each name is added with Include, so only the listed fields come back; MongoDB also
            // returns _id unless it is excluded.
            ProjectionDefinition<BsonDocument> fieldsProjection = null;
            foreach (var field in fields)
            {
                if (fieldsProjection == null)
                {
                    fieldsProjection = Builders<BsonDocument>.Projection.Include(field);
                }
                else
                {
                    fieldsProjection = fieldsProjection.Include(field);
                }
            }

            var find = BuildFind().Project(fieldsProjection);

            List<BsonDocument> localList = new List<BsonDocument>();
            BsonDocument resultDoc = null;
            using (var cursor = await find.ToCursorAsync())
            {
                while (await cursor.MoveNextAsync())
                {
                    foreach (var document in cursor.Current)
                    {
                        resultDoc = document;

                    }
                }
            }

            return new DocumentSnapshot(resultDoc);

        }

        /// <summary>
        /// Wraps the async callback into the Action overload; the returned task is discarded by the
        /// Action, so it is not awaited here.
        /// </summary>
        public IChangeListener Listen(Func<IDocumentSnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default) =>
            Listen(snapshot => callback(snapshot, cancellationToken), cancellationToken);

        /// <summary>
        /// Blocks the calling thread on the async snapshot read, then reads the key from it.
        /// </summary>
        public T GetValue<T>(string key) => GetSnapshotAsync().Result.GetValue<T>(key);

        public IChangeListener Listen(Action<IDocumentSnapshot> callback, CancellationToken cancellationToken = default)
        {
            // Change listening goes through the shared SelrivoMongo instance, scoped to this path
            // and id.
            return SingletonPattern<SelrivoMongo>.Instance.CreateListener(_mongoDatabase, _path, _id, callback, null, cancellationToken);
        }

        /// <summary>
        /// Upserts with one $set per input field, so fields absent from the input stay as they are
        /// on an existing document. It also stamps identifying fields before writing.
        /// </summary>
        public async Task<IWriteResult> SetAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = new CancellationToken())
        {

            MongoRegister register = MongoUtil.ConvertPathToMongoRegister(_path, _id);

            var json = JsonConvert.SerializeObject(documentData);
            BsonDocument doc = BsonSerializer.Deserialize<BsonDocument>(json);

            // An input that serializes to no fields, such as new {}, writes nothing yet still
            // reports a WriteResult.
            if (doc.ElementCount == 0)
            {

                return new WriteResult();
            }

            try
            {

                // _id is forced to the derived DocId so an upsert inserts the same id the filter
                // looks for, overriding any _id in the input.
                if (!doc.Contains("_id"))
                {
                    doc.Add(new BsonElement("_id", BsonString.Create(register.DocId)));
                }
                else
                {
                    doc.Set("_id", BsonString.Create(register.DocId));
                }

                // id always holds the raw id segment, overriding any id supplied by the caller.
                if (!doc.Contains("id"))
                {
                    doc.Add(new BsonElement("id", BsonString.Create(_id)));
                }
                else
                {
                    doc.Set("id", BsonString.Create(_id));
                }

                // Each ancestor becomes a field named with a leading underscore, e.g. key "users"
                // with value "u1" adds "_users":"u1", but a value already in the input is kept.
                register.PathIds.ForEach(x =>
                {
                    if (!doc.Contains("_" + x.Key))
                    {
                        doc.Add(new BsonElement("_" + x.Key, BsonString.Create(x.Value)));
                    }
                });

                if (register.PathIds.Any())
                {

                    // Unlike the per-ancestor fields, _pathIds is always overwritten so it equals
                    // the array the filter matches on.
                    if (!doc.Contains("_pathIds"))
                    {
                        doc.Add(new BsonElement("_pathIds", BsonArray.Create(register.PathIds.Select(x => x.Value).ToArray())));
                    }
                    else
                    {
                        doc.Set("_pathIds", BsonArray.Create(register.PathIds.Select(x => x.Value).ToArray()));
                    }

                }


                var filterBuilder = Builders<BsonDocument>.Filter;

                var filter = filterBuilder.Eq("_id", register.DocId);

                if (register.PathIds.Any())
                {
                    filter = filter & filterBuilder.Eq("_pathIds", BsonArray.Create(register.PathIds.Select(x => x.Value).ToArray()));
                }

                List<UpdateDefinition<BsonDocument>> list = new List<UpdateDefinition<BsonDocument>>();
                SelrivoDebugger.Instance.Log(SelrivoPriority.PLowDebug, "Salvando todos os campos " + doc.Elements.Count() + ": " + _path, _path, _path);

                // _removed is pulled out of the loop so it is set exactly once below; two $set
                // operations on one field would conflict in MongoDB. AsBoolean throws if the input
                // gives a non-boolean value.
                var removedStatus = false;
                foreach (var element in doc.Elements)
                {
                    SelrivoDebugger.Instance.Log(SelrivoPriority.PMassiveLowDebug, element.Name + ": " + element.Value, _path, _path);
                    if (element.Name == "_removed")
                        removedStatus = element.Value.AsBoolean;
                    else
                        list.Add(Builders<BsonDocument>.Update.Set(element.Name, element.Value));
                }

                // Defaults to false, so a plain SetAsync on a soft-deleted document makes it
                // visible again.
                list.Add(Builders<BsonDocument>.Update.Set("_removed", removedStatus));

                var update = Builders<BsonDocument>.Update.Combine(list);

                // Runs the synchronous UpdateOne; the upsert inserts when no document matches the
                // _id and _pathIds filter.
                var result = _mongoDatabase.GetCollection<BsonDocument>(register.CollectionName).UpdateOne(filter, update, new UpdateOptions { IsUpsert = true });

                SelrivoDebugger.Instance.Log(SelrivoPriority.PMassiveLowDebug, "Resultado SAlvando  " + doc.Elements.Count() + ": " + result.ToString(), _path, _path);

            }
            catch (Exception e)
            {
                throw;
            }

            return new WriteResult();


        }

        IEnumerable<ICollectionReference> IDocumentReference.ListCollections()
        {

            var mongoCol = MongoUtil.ConvertPathToMongoRegister(_path, _id);

            // Reads every collection name in the database and keeps those nested directly under
            // this document's collection.
            var total = this._mongoDatabase.ListCollectionNames().ToList();

            List<ICollectionReference> result = new List<ICollectionReference>();
            total.ForEach(x =>
            {
                // The prefix ends with the separator, so only collections under this one pass; the
                // segment-count check below keeps the direct children.
                if (x.StartsWith(mongoCol.CollectionName + "#"))
                {

                    var subcolList = x.Split('#');

                    // The segment count keeps direct children only: under "users", "users#orders"
                    // has 2 segments and is kept, while "users#orders#items" has 3 and is dropped.
                    if (subcolList.Length == mongoCol.CollectionName.Split('#').Length + 1)
                    {

                        // The last segment becomes the child name appended under this document's
                        // path and id.
                        CollectionReference cref = new CollectionReference(_path + "/" + _id + "/" + subcolList.Last(), _mongoDatabase);

                        result.Add(cref);

                    }
                }

            });

            return result;

        }

        /// <summary>
        /// Like SetAsync but adds no _id, id or ancestor fields, so on insert the document holds
        /// only the given fields plus those MongoDB takes from the filter equality terms.
        /// </summary>
        public async Task<IWriteResult> SetFieldsAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = new CancellationToken())
        {

            bool createSafe = true;
            // Only a DontCreateOption disables upsert; null or any other SetOptions keeps it on.
            if (options != null && options is DontCreateOption)
            {
                createSafe = false;
            }

            MongoRegister register = MongoUtil.ConvertPathToMongoRegister(_path, _id);

            BsonDocument doc = BsonSerializer.Deserialize<BsonDocument>(JsonConvert.SerializeObject(documentData));

            if (doc.ElementCount == 0)
            {
                return new WriteResult();
            }

            try
            {

                var filterBuilder = Builders<BsonDocument>.Filter;

                var filter = filterBuilder.Eq("_id", register.DocId);

                if (register.PathIds.Any())
                {
                    filter = filter & filterBuilder.Eq("_pathIds", BsonArray.Create(register.PathIds.Select(x => x.Value).ToArray()));
                }



                List<UpdateDefinition<BsonDocument>> list = new List<UpdateDefinition<BsonDocument>>();

                SelrivoDebugger.Instance.Log(SelrivoPriority.PMassiveLowDebug, "Salvando campos especificos " + doc.Elements.Count() + ": " + _path, _path, _path);


                // Same extraction as in SetAsync, so _removed is written on every call:
                // DeleteAsync passes true, and any other update without it restores a soft-deleted
                // document.
                var removedStatus = false;
                foreach (var element in doc.Elements)
                {
                    SelrivoDebugger.Instance.Log(SelrivoPriority.PLowDebug, element.Name + ": " + element.Value, _path, _path);
                    if (element.Name == "_removed")
                        removedStatus = element.Value.AsBoolean;
                    else
                        list.Add(Builders<BsonDocument>.Update.Set(element.Name, element.Value));
                }

                list.Add(Builders<BsonDocument>.Update.Set("_removed", removedStatus));

                var update = Builders<BsonDocument>.Update.Combine(list);

                // With createSafe false a missing document is left missing and the update matches
                // nothing.
                var result = _mongoDatabase.GetCollection<BsonDocument>(register.CollectionName).UpdateOne(filter, update, new UpdateOptions { IsUpsert = createSafe });

                SelrivoDebugger.Instance.Log(SelrivoPriority.PLowDebug, "Resultado campos especificos  " + doc.Elements.Count() + ": " + result.ToString(), _path, _path);

            }
            catch (Exception e)
            {
                throw;
            }

            return new WriteResult();


        }

        /// <summary>
        /// Only the property names of the input matter; each becomes a $unset and the values are
        /// ignored.
        /// </summary>
        public async Task<IWriteResult> UnsetFieldsAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = new CancellationToken())
        {


            MongoRegister register = MongoUtil.ConvertPathToMongoRegister(_path, _id);

            BsonDocument doc = BsonSerializer.Deserialize<BsonDocument>(JsonConvert.SerializeObject(documentData));


            if (doc.ElementCount == 0)
            {

                return new WriteResult();
            }




            try
            {


                var filterBuilder = Builders<BsonDocument>.Filter;

                // Filters on _id and the removed flag only, and never upserts, so soft-deleted or
                // missing documents are left untouched.
                var filter = filterBuilder.Eq("_id", register.DocId);

                    filter = filter & filterBuilder.Ne("_removed", true);

                  List<UpdateDefinition<BsonDocument>> list = new List<UpdateDefinition<BsonDocument>>();

                foreach (var x in doc.Elements)
                {

                    list.Add(Builders<BsonDocument>.Update.Unset(x.Name));

                }

                var update = Builders<BsonDocument>.Update.Combine(list);

                _mongoDatabase.GetCollection<BsonDocument>(register.CollectionName).UpdateOne(filter, update, new UpdateOptions { IsUpsert = false });

            }
            catch (Exception e)
            {
                throw;
            }

            return new WriteResult();


        }

        /// <summary>
        /// Marker option that SetFieldsAsync checks by type to turn off upsert; both MergeFields
        /// overloads throw NotSupportedException.
        /// </summary>
        public class DontCreateOption : SetOptions
        {
            public DontCreateOption()
            {
            }

            public override SetOptions MergeFields(params string[] fieldMask) => throw new NotSupportedException();
            public override SetOptions MergeFields(params FieldPath[] fieldMask) => throw new NotSupportedException();
        }
    }
}
