/*
 * Listeners here react to MongoDB change-stream events. Match tests whether a change concerns a
 * listener, and Fire delivers a snapshot to its callback. Match does not call Fire, so whoever
 * dispatches a change must test it first. The base class holds the path, an optional id, the
 * database and the register derived from them, and it assigns each listener an identifier.
 * ChangeListenerOld passes the change's own fields on. DocumentListenerOld re-reads one document,
 * and QueryListenerOld re-runs a prepared find and also holds a private change-stream loop whose
 * server-side filter is built from its query operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Database.MongoModel;
using Selrivo.Core.Database.RavenCast;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace Selrivo.Core.Database.MongoCast
{
    /// <summary>
    /// Subclasses set the protected fields in their constructors, because the base constructor only
    /// sets the identifier.
    /// </summary>
    public abstract class ChangeListenerBase: IMongoChangeListener
    {
        /// <summary>
        /// Built by each subclass from _path and _id, and read by Match to compare a change's
        /// collection name and _id.
        /// </summary>
        protected MongoRegister _mongoRegister;

        protected string _path;

        protected string _id;

        /// <summary>
        /// Prepared query that Fire executes again on every change; ChangeListenerOld never sets
        /// it.
        /// </summary>
        protected IFindFluent<BsonDocument, BsonDocument> _findFluent;

        protected IMongoDatabase _mongoDatabase;
        protected string _identifier;
        /// <summary>
        /// Shared by all listeners and incremented only when no identifier is given, so generated
        /// names run server#1, server#2 and so on.
        /// </summary>
        static long _count = 0;

        protected ChangeListenerBase(string identifier)
        {
            if(string.IsNullOrEmpty(identifier))
                _identifier = "server#"+ ++_count;
            else 
                _identifier = identifier;
        }

        public string Identifier => _identifier;

        /// <summary>
        /// With _path "users" and _id "42" this gives "users/42"; with a null _id it gives "users".
        /// </summary>
        public string Path { get => _id != null ? _path + "/" + _id : _path; }

        public abstract Task Fire(ChangeStreamDocument<BsonDocument> change);
        public abstract bool Match(ChangeStreamDocument<BsonDocument> change);
    }

    class ChangeListenerOld : ChangeListenerBase
    {
        private Action<IChangeSnapshot> callback;

        private CancellationToken cancellationToken;

        public ChangeListenerOld(string identifier, string path, string id, IMongoDatabase db, Action<IChangeSnapshot> callback, CancellationToken cancellationToken) : base(identifier)
        {
            _path = path;
            _id = id;
            _mongoDatabase = db;
            this.callback = callback;
            this.cancellationToken = cancellationToken;
            // Runs after _path and _id are assigned, since the register is derived from both.
            _mongoRegister = MongoUtil.ConvertPathToMongoRegister(_path, _id);
        }

        /// <summary>
        /// Makes no database read: the snapshot is filled only from the change event, with the
        /// operation type cast to its integer value.
        /// </summary>
        public async override Task Fire(ChangeStreamDocument<BsonDocument> change)
        {
            var snapshot = new ChangeSnapshot();
            snapshot.fullDocument = change.FullDocument;
            snapshot.operationType = (Int32)change.OperationType;
            snapshot.updateDescription = change.UpdateDescription;
            snapshot.collectionName = change.CollectionNamespace.CollectionName;
            snapshot.documentKey = change.DocumentKey;
            callback(snapshot);
        }

        public override bool Match(ChangeStreamDocument<BsonDocument> change)
        {
            // Prefix match: IndexOf == 0 means the changed _id starts with DocId, so DocId "abc"
            // matches "abc", "abc/1" and "abcd". AsString throws if the _id is not a BSON string.
            if( change.CollectionNamespace.CollectionName == _mongoRegister.CollectionName && change.DocumentKey.GetValue("_id").AsString.IndexOf(_mongoRegister.DocId) == 0)
            {
                return true;
            }
            return false;
        }
    }

    internal class DocumentListenerOld : ChangeListenerBase
    {
        private Action<IDocumentSnapshot> callback;
        private CancellationToken cancellationToken;

        public DocumentListenerOld(string identifier, string path, string id, IMongoDatabase db, Action<IDocumentSnapshot> callback, CancellationToken cancellationToken) : base(identifier)
        {
            _path = path;
            _id = id;
            _mongoDatabase = db;
            this.callback = callback;
            this.cancellationToken = cancellationToken;
            _mongoRegister = MongoUtil.ConvertPathToMongoRegister(_path, _id);
            // The query is fixed at construction as an exact match on the _id string, so every
            // Fire reads the same document.
            IMongoCollection<BsonDocument> collection = _mongoDatabase.GetCollection<BsonDocument>(_mongoRegister.CollectionName);
            FilterDefinition<BsonDocument> filter = new BsonDocument
            {
                {"_id", BsonString.Create(_mongoRegister.DocId)}
            };
            _findFluent = collection.Find(filter);
        }

        /// <summary>
        /// The change argument is not used; the document is read again from the database. If
        /// nothing is found, doc stays null and the snapshot is built from null.
        /// </summary>
        public override async Task  Fire(ChangeStreamDocument<BsonDocument> change)
        {
            BsonDocument doc = null;
            using (var cursor = _findFluent.ToCursor())
            {
                while (cursor.MoveNext())
                {
                    // The filter is on _id, so at most one document is expected; the loop keeps
                    // the last one it sees.
                    foreach (var column in cursor.Current)
                    {
                        doc = column;
                    }
                }
            }
            callback(new DocumentSnapshot(doc));
        }

        public override bool Match(ChangeStreamDocument<BsonDocument> change)
        {
            // Unlike ChangeListenerOld, this requires exact _id equality rather than a prefix.
            if (change.CollectionNamespace.CollectionName == _mongoRegister.CollectionName 
                && change.DocumentKey.GetValue("_id").AsString == _mongoRegister.DocId) {             
                    return true;
            }
            return false;
        }
    }

    public class QueryListenerOld : ChangeListenerBase
    {
        private Action<IQuerySnapshot> callback;
        private CancellationToken cancellationToken;
        private IMongoCollection<BsonDocument> _collection;
        private IMongoDatabase db;

        /// <summary>
        /// A non-null findFluent replaces the query built from the path ids; queryOperations is
        /// stored but does not affect that query.
        /// </summary>
        public QueryListenerOld(string identifier, string path, List<QueryOperation> queryOperations, IFindFluent<BsonDocument, BsonDocument> findFluent, IMongoDatabase db, Action<IQuerySnapshot> callback, CancellationToken cancellationToken) : base(identifier)
        {
            QueryOperations = queryOperations;
            _path = path;
            this.callback = callback;
            this.cancellationToken = cancellationToken;
            _mongoDatabase = db;
            _mongoRegister = MongoUtil.ConvertPathToMongoRegister(_path, null);
            _collection = _mongoDatabase.GetCollection<BsonDocument>(_mongoRegister.CollectionName);
            var filter = new BsonDocument();
            // Filtering on an array value matches a document whose _pathIds equals that array, in
            // the same order.
            if (_mongoRegister.PathIds.Any())
            {
                filter.Add("_pathIds", BsonArray.Create(_mongoRegister.PathIds
                    .Select(x => x.Value).ToArray()));
            }
            if(findFluent == default)
                _findFluent = _collection.Find(filter);
            else
                _findFluent = findFluent;
        }

        public List<QueryOperation> QueryOperations { get; }

        /// <summary>
        /// The change argument is ignored; the whole query runs again and the callback receives the
        /// complete current result list.
        /// </summary>
        public async override Task Fire(ChangeStreamDocument<BsonDocument> change)
        {
            List<BsonDocument> list = new List<BsonDocument>();
            using (var cursor = _findFluent.ToCursor())
            {
                while (cursor.MoveNext())
                {
                    foreach (var column in cursor.Current)
                    {
                        list.Add(column);
                    }
                }
            }
            var snapshot = new QuerySnapshot(list);
            callback(snapshot);
        }

        public override bool Match(ChangeStreamDocument<BsonDocument> change)
        {
            // Any change anywhere in the collection matches, so every change in it leads to a full
            // re-query in Fire.
            if (change.CollectionNamespace.CollectionName == _mongoRegister.CollectionName) {             
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Watches the collection with a server-side filter so that only relevant changes reach
        /// Fire.
        /// </summary>
        private void StartWatch()
        {
            var mongoRegister = MongoUtil.ConvertPathToMongoRegister(_path, null);
            var collection = _mongoDatabase.GetCollection<BsonDocument>(mongoRegister.CollectionName);
            FilterDefinition<ChangeStreamDocument<BsonDocument>> filterChange = new BsonDocument();
            var builder = Builders<ChangeStreamDocument<BsonDocument>>.Filter;
            new List<BsonDocument>();
            if (mongoRegister.PathIds.Any())
            {
                // The path filter is applied to the changed document, matching the _pathIds array
                // exactly.
                filterChange &= builder.Eq("fullDocument._pathIds", mongoRegister.PathIds
                    .Select(x => x.Value).ToArray());
            }
            // FillFilter's conditions are combined with the path filter, so all of them must hold.
            filterChange &= FillFilter(builder);
            // UpdateLookup makes update events carry the current full document, which the
            // fullDocument.* filters need.
            var options = new ChangeStreamOptions
            {
                FullDocument = ChangeStreamFullDocumentOption.UpdateLookup
            };
            PipelineDefinitionBuilder.Match(new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>(), filterChange);
            var filter = 
                PipelineDefinitionBuilder.Match(new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>(), filterChange);
            // The loop never exits. Any failure in opening or reading the stream is logged and the
            // watch is reopened after a pause.
            while (true)
            {
                try {
                    using (var cursor = collection.Watch(filter, options))
                    {
                        // ToEnumerable blocks until the next change arrives, so this loop runs for
                        // as long as the stream stays open.
                        foreach (var change in cursor.ToEnumerable()) {
                            Fire(change);
                        }
                    }
                }
                catch
                {
                    SelrivoDebugger.Instance.Log(100, "Reconectando lister no banco " + Path);
                }
                // Waits half a second before reopening, whether the stream ended or failed;
                // Thread.Sleep blocks the calling thread.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Turns the query operations into change-stream conditions on fullDocument. whereEqualTo
        /// gives equality, and startAt and endAt give bounds on the first orderBy field. For a
        /// descending orderBy the bounds flip: orderBy age desc with startAt 30 and endAt 20 gives
        /// age &lt;= 30 and age &gt;= 20. With no orderBy, the bounds apply to _id.
        /// </summary>
        private FilterDefinition<ChangeStreamDocument<BsonDocument>> FillFilter(FilterDefinitionBuilder<ChangeStreamDocument<BsonDocument>> builder)
        {
            // An empty document matches everything, so &= builds up a pure conjunction from that
            // start.
            FilterDefinition<ChangeStreamDocument<BsonDocument>> filter = new BsonDocument();
            QueryOperations.Where(x => x.Key == "whereEqualTo")
                .ToList().ForEach(x =>
                {
                    // The field is read from the changed document, as the startAt and endAt bounds do.
                    filter &= builder.Eq("fullDocument." + x.FieldPath, x.Value);
                });
            QueryOperations.Where(x => x.Key == "startAt")
                .ToList().ForEach(x =>
                {                    
                    // A descending orderBy is checked first, so it wins when both directions are
                    // present; an empty direction counts as ascending.
                    if(QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && y.DirectionStr == "desc") != default){
                        filter &= builder.Lte("fullDocument." + QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && y.DirectionStr == "desc").FieldPath, x.Value);                        
                    }   
                    else if(QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && (y.DirectionStr == "asc" || string.IsNullOrEmpty(y.DirectionStr))) != default){
                        filter &= builder.Gte("fullDocument." + QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && (y.DirectionStr == "asc" || string.IsNullOrEmpty(y.DirectionStr))).FieldPath, x.Value);                        
                    }
                    else
                        filter &= builder.Gte("fullDocument._id", x.Value);
                });
            QueryOperations.Where(x => x.Key == "endAt")
                .ToList().ForEach(x =>
                {
                    if(QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && y.DirectionStr == "desc") != default){
                        filter &= builder.Gte("fullDocument." + QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && y.DirectionStr == "desc").FieldPath, x.Value);                        
                    }   
                    else if(QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && (y.DirectionStr == "asc" || string.IsNullOrEmpty(y.DirectionStr))) != default){
                        filter &= builder.Lte("fullDocument." + QueryOperations.FirstOrDefault(y => y.Key == "orderBy" && (y.DirectionStr == "asc" || string.IsNullOrEmpty(y.DirectionStr))).FieldPath, x.Value);                        
                    }
                    else
                        filter &= builder.Lte("fullDocument._id", x.Value);
                });
                
            return filter;
        }
    }
}
