/*
 * Watches a MongoDB change stream for one path and passes each change to a callback. The
 * constructor turns the path and id into a register through MongoUtil and starts StartAsync on the
 * thread pool, so watching begins once the object is built. StartAsync filters changes by document
 * key, logs each one through ToString and hands it to Fire, reopening the stream until _cts is
 * cancelled.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Selrivo.Core.Commom.Debugger;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.MongoCast {
    internal class MongoWatcherOld : MongoWatcherBase {
        ~MongoWatcherOld () {
        }
        public MongoWatcherOld (String identifier, String path, String id, IMongoDatabase db, Action<ChangeStreamDocument<BsonDocument>> callback, CancellationToken cancellationToken) : base (identifier) {
            _path = path;
            _id = id;
            _mongoDatabase = db;
            this.callback = callback;
            this.cancellationToken = cancellationToken;
            _mongoRegister = MongoUtil.ConvertPathToMongoRegister (_path, _id);
            // Not awaited, so the constructor returns before the stream is open.
            Task.Run (StartAsync);
        }
        private async Task StartAsync () {
            var collection = _mongoDatabase.GetCollection<BsonDocument> (_mongoRegister.CollectionName);
            var builderFilter = Builders<ChangeStreamDocument<BsonDocument>>.Filter;
            PipelineDefinition<ChangeStreamDocument<BsonDocument>, ChangeStreamDocument<BsonDocument>> options;
            // When the path id equals the doc id, every document whose _id starts with the path id
            // and a '#' is watched; Regex.Escape keeps symbols literal, so path id "a.b" matches
            // "a.b#1" but not "axb#1". Otherwise only the document whose _id equals DocId is
            // watched.
            if (_mongoRegister.PathId == _mongoRegister.DocId) {
                options = PipelineDefinitionBuilder.Match (new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>> (), builderFilter.Regex ("documentKey._id", new BsonRegularExpression ("^" + System.Text.RegularExpressions.Regex.Escape (_mongoRegister.PathId) + "#")));
            } else {
                options = PipelineDefinitionBuilder.Match (new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>> (), builderFilter.Eq ("documentKey._id", _mongoRegister.DocId));
            }
            // Any failure, opening the stream included, disposes the cursor and opens a new stream,
            // until _cts is cancelled.
            do {
                try {
                    using (var cursor = collection.Watch<ChangeStreamDocument<BsonDocument>> (options, null, _cts.Token)) {
                        foreach (var change in cursor.ToEnumerable (_cts.Token)) {
                            SelrivoDebugger.Instance.Log (8, ToString (change), Path, Path);
                            // Fire has no await, so the callback runs on this loop's thread and
                            // the next change is read only after it returns.
                            Fire (change);
                        }
                    }
                } catch (Exception) {
                    if (!_cts.IsCancellationRequested) {
                        SelrivoDebugger.Instance.Log (100, "Reconectando lister no banco " + Path);
                    }
                }
                // The pause also follows a cursor that ends without error.
                Thread.Sleep (500);
            } while (!_cts.IsCancellationRequested);
        }
        /// <summary>
        /// Builds the log text; FullDocument and UpdateDescription are added only when the change
        /// carries them.
        /// </summary>
        String ToString (ChangeStreamDocument<BsonDocument> change) {
            String content = "Chegou notificação de alteração:";
            if (change.FullDocument != null) {
                content += "FullDocument: " + change.FullDocument.ToString () + "\n";
            }
            content += "OperationType: " + change.OperationType.ToString () + "\n\n";
            if (change.UpdateDescription != null) {
                content += "RemovedFields: " + change.UpdateDescription.RemovedFields.ToString () + "\n";
                content += "UpdatedFields: " + change.UpdateDescription.UpdatedFields.ToString () + "\n";
            }
            content += "CollectionName: " + change.CollectionNamespace.CollectionName.ToString () + "\n";
            content += "DocumentKey: " + change.DocumentKey.ToString () + "\n";
            return content;
        }
        public override async Task Fire (ChangeStreamDocument<BsonDocument> change) {
            callback (change);
        }
        /// <summary>
        /// Hides the base method: a null or empty identifier gets "server#" plus the incremented
        /// _count, e.g. _count 3 gives "server#4"; any other value is returned unchanged.
        /// </summary>
        public new static String ValidateIdentifier (String identifier) {
            if (string.IsNullOrEmpty (identifier)) {
                return "server#" + (++_count);
            }
            return identifier;
        }
    }
}
