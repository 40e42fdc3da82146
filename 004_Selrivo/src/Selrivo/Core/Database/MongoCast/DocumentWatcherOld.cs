/*
 * Watches a single MongoDB document and reports its current stored state through a callback. The
 * constructor turns the path and id into a collection name and document id, prepares a find query
 * on _id, and then starts the watch loop on a background task. Each change event from the stream
 * calls Fire, which re-reads the document and passes a fresh snapshot to the callback, so the
 * callback sees the stored document rather than the change event's contents.
 */
using System;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.Database.MongoCast
{
    internal class DocumentWatcherOld : MongoWatcherBase
    {
        public DocumentWatcherOld(string identifier, string path, string id, IMongoDatabase db, Action<IDocumentSnapshot> callback, CancellationToken cancellationToken) : base(identifier)
        {
            _id = id;
            _mongoDatabase = db;
            this.callback = callback;
            this.cancellationToken = cancellationToken;
            _path = path;
            // _mongoRegister must be resolved before the collection and find query are built from
            // it.
            _mongoRegister = MongoUtil.ConvertPathToMongoRegister(_path, _id);

            _collection = _mongoDatabase.GetCollection<BsonDocument>(_mongoRegister.CollectionName);

            var filter = new BsonDocument();
            filter.Add("_id", BsonString.Create(_mongoRegister.DocId));

            // The find query is built once here and reused by every Fire call.
            _findFluent = _collection.Find(filter);

            // Starting the loop last means every field it reads is already assigned.
            Task.Run(StartAsync);
        }

        async Task StartAsync()
        {
            var mongoCollection = _mongoDatabase.GetCollection<BsonDocument>(_mongoRegister.CollectionName);

            var filterBuilder = Builders<ChangeStreamDocument<BsonDocument>>.Filter;

            // When PathId equals DocId, changes are matched on documentKey._id by the prefix PathId
            // followed by "#"; otherwise only the exact DocId matches.
            var watchStartPipeline = _mongoRegister.PathId == _mongoRegister.DocId
                ? new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>().Match(filterBuilder.Regex("documentKey._id", new BsonRegularExpression($"^{Regex.Escape(_mongoRegister.PathId)}#")))
                : new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>().Match(filterBuilder.Eq("documentKey._id", _mongoRegister.DocId));

            // Each pass opens a fresh change stream; any exception is logged and ends that pass, and
            // the loop reopens the stream after a pause until _cts is cancelled.
            do
            {
                try
                {
                    // The using declaration disposes the stream at the end of each pass, including
                    // when an exception ends it.
                    using var cursor = mongoCollection.Watch(watchStartPipeline, cancellationToken: _cts.Token);
                    foreach (var change in cursor.ToEnumerable(_cts.Token))
                    {
                        Fire(change);
                    }
                }
                catch (Exception)
                {
                    if (!_cts.IsCancellationRequested)
                        SelrivoDebugger.Instance.Log(100, "Reconectando lister no banco " + Path);
                }
                // This pause also runs after a cancelled pass, before the loop condition is
                // checked.
                Thread.Sleep(500);
            }
            while (!_cts.IsCancellationRequested);
        }

        public override async Task Fire(ChangeStreamDocument<BsonDocument> change)
        {

            // If no document matches, for example after a delete, this stays null and the snapshot
            // is built from null.
            BsonDocument? bdocument = null;
            using var cursor = _findFluent.ToCursor();

            // Every batch is drained; since the filter is on _id, at most one document is
            // expected.
            while (cursor.MoveNext())
            {
                foreach (var doc in cursor.Current)
                {
                    bdocument = doc;
                }
            }

            // The callback runs on the watcher's background thread, not on the caller's thread.
            callback.Invoke(new DocumentSnapshot(bdocument));
        }
    }
}
