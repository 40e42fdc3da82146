/*
 * Implements the IDatabase operations directly on a MongoDB database, taken from the constructor
 * or otherwise from the SelrivoMongo singleton. A path such as "a/1/b" lives in a collection named
 * "#a#b", and the filters here expect a subcollection document's _id to begin with its owner's id
 * and '#'. Branch copying, purging and expiry marking work by listing collection names and picking
 * them by that '#' prefix. Documents are soft-removed by setting _removed, which MarkExpired does
 * and ClearRemoveds later deletes for good, optionally with their subcollection documents.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database.Messaging;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Database.Update;
using Selrivo.Core.Database.InterfaceImplementations;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Database.Options;
using MongoDB.Bson.Serialization.Serializers;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Database.BlobStorage;
using Selrivo.Core.Database.Changes;
using MongoDB.Driver.Core.Connections;
using Selrivo.Core.DatabaseInterfaces.Options;
using Selrivo.Core.Database.Callable;


namespace Selrivo.Core.Database.MongoCast
{
    class SelrivoMongoDb : IDatabase
    {
        private IMongoDatabase _db;

        private const string ExpirationDateField = "ExpirationDate";

        /// <summary>
        /// With no argument the shared SelrivoMongo database is used, which stays null when the
        /// settings have no MongoDb section.
        /// </summary>
        public SelrivoMongoDb(IMongoDatabase mongoDatabase = null)
        {
            if (mongoDatabase != null)
            {
                _db = mongoDatabase;
            }
            else
            {
                _db = SingletonPattern<SelrivoMongo>.Instance.Db;
            }
        }

        public IStorage Storage
        {
            get
            {
                return StorageFactory.Current;
            }
        }

        public ICollectionReference Collection(string path)
        {
            return  new CollectionReference(path, _db);
        }

        /// <summary>
        /// rawCollectionName is a path such as "a/1": its mapped name "#a" selects the collections
        /// and its id "1" the documents. A path with no id gives an empty PathId, so every document
        /// of each matched collection is copied.
        /// </summary>
        public void CopyBranchTo(string rawCollectionName, SelrivoMongoDb target)
        {
            var mongoRegister  = MongoUtil.ConvertPathToMongoRegister(rawCollectionName);
            // Prefix match on the mapped name followed by the separator, so the root collection and
            // every subcollection under it is copied. For "a/1" that is "#a", "#a#b" and so on,
            // but not "#ab".
            var collectionNames = _db.ListCollections().ToList().Select(x => { return x.GetValue("name").AsString; }).ToList().Where(x => (x + "#").IndexOf(mongoRegister.CollectionName + "#") == 0 ).ToList();
            collectionNames.ForEach(name =>
            {
                CopyCollection(name, mongoRegister.PathId, target);
            });
        }

        /// <summary>
        /// Loads the matching documents from this database, then upserts each one by _id into the
        /// collection of the same name in target. Target documents with other ids are left as they
        /// are.
        /// </summary>
        private void CopyCollection (string collectionName, string ownerId, SelrivoMongoDb target)
        {
            Console.WriteLine(collectionName);
            var coll = _db.GetCollection<BsonDocument>(collectionName);
            FilterDefinition<BsonDocument> docFilter = new BsonDocument();
            FilterDefinitionBuilder<BsonDocument> filterBuilder = Builders<BsonDocument>.Filter;

            var docs = new List<BsonDocument>();

            if (!string.IsNullOrEmpty(ownerId))
            {
                // One '#' marks a root collection such as "#a"; two or more, as in "#a#b", mark a
                // subcollection whose document ids start with the owner id and '#'.
                if (collectionName.Count(x => x == '#') > 1)
                {
                    // ownerId is escaped, so a '.' or '+' in it matches only itself.
                    docFilter &= filterBuilder.Regex("_id", new BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(ownerId) + "#"));
                }
                else
                {
                    // In a root collection the owner id is the document id itself, so the whole id
                    // is matched.
                    docFilter &= filterBuilder.Regex("_id", new BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(ownerId) + "$"));
                }
            }

            using (var cursor = coll.Find(docFilter).ToCursor())
            {
                while (cursor.MoveNext())
                {
                    foreach (var doc in cursor.Current)
                    {
                        docs.Add(doc);
                    }
                }
            }

            docs.ForEach(doc =>
            {
                var clone = doc.Clone() as BsonDocument;
                var targetColl = target._db.GetCollection<BsonDocument>(collectionName);
                FilterDefinition<BsonDocument> docFilterTarget = new BsonDocument();
                filterBuilder = Builders<BsonDocument>.Filter;
                docFilterTarget &= filterBuilder.Eq("_id", doc.GetValue("_id"));

                // The replacement carries no _id; with IsUpsert the _id equality in the filter
                // gives a newly inserted document the source id.
                clone.Remove("_id");
                // A failed write ends the ForEach there: documents already upserted stay in target
                // and the rest are not copied.
                try
                {
                    targetColl.ReplaceOne(docFilterTarget, clone, new ReplaceOptions() { IsUpsert = true });
                }
                catch (Exception)
                {
                    throw;
                }
                


            });
        }

        private async Task TesteAsync()
        {
            try
            {
                IMongoCollection<BsonDocument> collection = _db.GetCollection<BsonDocument>("teste");
                Expression<Func<BsonDocument, bool>> filter = x => true;
                int count = 0;

                using (var cursor = await collection.FindAsync(filter))
                {
                    while (await cursor.MoveNextAsync())
                    {
                        foreach (var doc in cursor.Current)
                        {
                            count++;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The text after the last '/' is the document id and the rest is the collection path:
        /// "a/1/b/2" gives "a/1/b" and "2". The path needs at least one '/', otherwise Substring
        /// gets a negative length and throws.
        /// </summary>
        public IDocumentReference Document(string path)
        {
            var docId = path.Split("/").ToList().Last();
            var collectionName = path.Substring(0, path.Length - docId.Length - 1);
            return new DocumentReference(collectionName, docId, _db);
        }

        /// <summary>
        /// With removed set, deletes documents flagged _removed in each '#' collection, and when
        /// recursive also each one's documents in the deeper collections of the list. Without it,
        /// deletes documents whose _id starts with ownerId and '#', and ownerId is read only in
        /// this mode. Example: "1" removed in "#a" with "#a#b" listed clears ids like "1#7" in
        /// "#a#b" before "1" itself is deleted.
        /// </summary>
        public void ClearRemoveds(List<string> collectionNames, string ownerId, bool removed, bool recursive = false)
        {
            collectionNames
                .Where(x => x.IndexOf("#") == 0).ToList()
                .ForEach(collectionName =>
                {
                    var coll = _db.GetCollection<BsonDocument>(collectionName);
                    FilterDefinition<BsonDocument> docFilter = new BsonDocument();

                    FilterDefinitionBuilder<BsonDocument> filterBuilder = Builders<BsonDocument>.Filter;

                    var docs = new List<BsonDocument>();

                    if (removed)
                    {
                        docFilter &= filterBuilder.Eq("_removed", true);
                    }
                    else
                    {
                        docFilter &= filterBuilder.Regex("_id", new BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(ownerId) + "#"));
                    }

                    // The matches are read before DeleteMany so their ids are still at hand for
                    // the subcollection pass.
                    using (var cursor = coll.Find(docFilter).ToCursor())
                    {
                        while (cursor.MoveNext())
                        {
                            foreach (var doc in cursor.Current)
                            {
                                docs.Add(doc);
                            }
                        }
                    }

                    if (removed)
                    {
                        docs.ForEach(doc =>
                        {
                            if (doc.TryGetElement("_id", out BsonElement outKeyModel))
                            {
                                if (recursive)
                                {
                                    // Subcollections are picked by name prefix followed by the
                                    // separator. The prefix filter in the call reaches all depths,
                                    // so the call does not recurse again.
                                    var subCollectionNames = collectionNames.Where(x => x.IndexOf(collectionName + "#") == 0 && x != collectionName).ToList();
                                    // AsString needs a string _id and throws for any other BSON
                                    // type.
                                    ClearRemoveds(subCollectionNames, outKeyModel.Value.AsString, false);
                                }
                            }

                        });
                    }

                    // The same filter that chose the documents deletes them, after any
                    // subcollection cleanup for them has run.
                    coll.DeleteMany(docFilter);

                });
        }

        /// <summary>
        /// Returns the soft-removed documents of one collection as snapshots; collectionName is the
        /// stored MongoDB name.
        /// </summary>
        public List<IDocumentSnapshot> ListRemovedDocuments(string collectionName)
        {
            var coll = _db.GetCollection<BsonDocument>(collectionName);

            FilterDefinition<BsonDocument> docFilter = Builders<BsonDocument>.Filter.Eq("_removed", true);

            return coll.Find(docFilter).ToList().Select(doc => (IDocumentSnapshot)new DocumentSnapshot(doc)).ToList();
        }

        /// <summary>
        /// Flags as removed each document whose ExpirationDate is strictly below nowTimestamp, in
        /// every collection whose name starts with '#', and returns how many were changed. A
        /// document at 100 is flagged for now 150 but not for now 100. A document without
        /// ExpirationDate is not flagged.
        /// </summary>
        public long MarkExpired(long nowTimestamp)
        {

            var filterBuilder = Builders<BsonDocument>.Filter;

            // Leaving out documents already flagged keeps the returned count to newly expired ones
            // when this runs repeatedly.
            FilterDefinition<BsonDocument> filter = filterBuilder.Lt(ExpirationDateField, nowTimestamp) &
                filterBuilder.Ne(ExpirationDateField, BsonNull.Value) &
                filterBuilder.Ne("_removed", true);

            var update = Builders<BsonDocument>.Update.Set("_removed", true);

            long total = 0;
            // ListRootCollectionNames returns every collection, so subcollections such as "#a#b"
            // are covered too.
            var collectionNames = this.ListRootCollectionNames().Where(x => x.IndexOf("#") == 0).ToList();
            collectionNames.ForEach(collectionName =>
            {
                var collection = _db.GetCollection<BsonDocument>(collectionName);
                var ret = collection.UpdateMany(filter, update);
                total += ret.ModifiedCount;
                    
            });

            

            return total;
        }

        /// <summary>
        /// A single '#' at position 0 marks a root name: "#a" becomes a reference to "a", while
        /// "#a#b" and names without '#' are skipped.
        /// </summary>
        public IEnumerable<ICollectionReference> ListRootCollections() =>
            ListRootCollectionNames().Where(x => x.LastIndexOf('#') == 0).Select(x => new CollectionReference(x.Substring(1), _db)).ToList();

        /// <summary>
        /// Lists the names of all collections in the database, subcollections and names without '#'
        /// included.
        /// </summary>
        public List<string> ListRootCollectionNames()
        {
            return _db.ListCollections().ToList().Select(x => { return x.GetValue("name").AsString; }).ToList();
        }

        /// <summary>
        /// Ensures each collection has an ascending index on _pathIds and on the keys given for its
        /// stored name, creating only those that no existing index covers. There is no await, so
        /// all the work is done before the returned task.
        /// </summary>
        public async Task UpdateIndexes(Dictionary<string, string[]> collectionKeys)
        {
            _db.ListCollections().ToList().ForEach(c =>
            {
                var collectionName = c.GetValue("name").AsString;
                var keyList = new List<string>() { "_pathIds" };

                if (collectionKeys.ContainsKey(collectionName))
                {
                    keyList.AddRange(collectionKeys[collectionName]);
                }

                keyList.ForEach(key =>
                {
                    var collection = _db.GetCollection<BsonDocument>(collectionName);
                    // The index list is fetched again for each key, so an index created for an
                    // earlier key counts, and a key repeated in the list is created once.
                    var cursor = collection.Indexes.List();

                    bool needCreateKey = true;

                    cursor.ToList().ForEach(i =>
                    {
                        // A key counts as indexed when it appears anywhere in an existing index's
                        // key document, including as a later field of a compound index.
                        if (i.GetValue("key").ToBsonDocument().ToDictionary().Keys.Any(x => x == key))
                        {
                            needCreateKey = false;
                        }
                    });

                    if (needCreateKey)
                    {
                        var indexKeysDefinitionBuilder = Builders<BsonDocument>.IndexKeys;
                        var indexKeysDefinition = indexKeysDefinitionBuilder.Ascending(key);
                        // The index is named after its key plus '_', e.g. "_pathIds_".
                        var createIndexOptions = new CreateIndexOptions { Name = key + "_" };
                        var createIndexModel =
                            new CreateIndexModel<BsonDocument>(indexKeysDefinition, createIndexOptions);

                        collection.Indexes.CreateOne(createIndexModel);

                    }

                });

            });
        }

        /// <summary>
        /// Delegates to the SelrivoMongo singleton, passing this instance's database.
        /// </summary>
        public IChangeListener CreateListener(string path, string id, Action<IChangeSnapshot> callback, string? identifier = null, CancellationToken cancellationToken = default)
        {
            return SingletonPattern<SelrivoMongo>.Instance.CreateListener(_db, path, id, callback, identifier, cancellationToken);
        }

        public char GetCollectionSeparator()
        {
            return MongoConstants.CollectionSeparator;
        }
    }

}
