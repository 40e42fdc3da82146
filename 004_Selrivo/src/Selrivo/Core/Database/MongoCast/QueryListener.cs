/*
 * Runs a query on one collection and passes its full result list to a callback each time the
 * watcher manager reports a change for the listener's path and id. The constructor registers the
 * listener with SelrivoMongo under an identifier checked by MongoWatcher.ValidateIdentifier. It
 * then builds a find that excludes documents flagged _removed and matches the path ids, and hands
 * a change callback to MongoWatcherManager. Both the caller's token and StopAsync cancel an
 * internal token source, and that token is the one given to the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Database.MongoModel;
using Selrivo.Core.Database.RavenCast;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.Database.MongoCast
{
    internal class QueryListener : IChangeListener
    {
        private Action<IQuerySnapshot> _callback;
        private MongoRegister _mongoRegister;
        private IMongoCollection<BsonDocument> _collection;
        private IFindFluent<BsonDocument, BsonDocument> _findFluent;
        /// <summary>
        /// This source's token goes to the watcher manager; it is cancelled either through the
        /// caller's token or by StopAsync.
        /// </summary>
        private CancellationTokenSource _cancellationToken=new CancellationTokenSource() ;
        private readonly string _path;
        private readonly string _id;
        private string _identifier;
        public string Identifier => _identifier;
        /// <summary>
        /// No background task is owned here, so this is always already completed.
        /// </summary>
        public Task ListenerTask => Task.CompletedTask;

        public QueryListener(string identifier, string path, string id, IMongoDatabase db, Action<IQuerySnapshot> callback, CancellationToken cancellationToken)
        {
            _path = path;
            _id = id;
            _identifier = MongoWatcher.ValidateIdentifier(identifier);
            SingletonPattern<SelrivoMongo>.Instance.Register(_identifier, this);
            _callback = callback;
            _mongoRegister = MongoUtil.ConvertPathToMongoRegister(path, null);
            _collection = db.GetCollection<BsonDocument>(_mongoRegister.CollectionName);
            FilterDefinition<BsonDocument> filter = new BsonDocument();
            var builder = Builders<BsonDocument>.Filter;
            // Ne on true matches documents where _removed is missing or holds any value other than
            // true.
            filter &= builder.Ne("_removed",true);
            if (_mongoRegister.PathIds.Any())
            {
                // Equality with an array matches documents whose _pathIds equals that array, in
                // the same order.
                filter &= builder.Eq("_pathIds", _mongoRegister.PathIds
                    .Select(x => x.Value).ToArray());
            }
            // Built once here; each Fire runs it again from the start.
            _findFluent = _collection.Find(filter);
            Action<ChangeStreamDocument<BsonDocument>> mongoDBChangeCallback = (ChangeStreamDocument<BsonDocument> changeSnapshot) => {
                Fire(changeSnapshot);
            };
            // Links the caller's token to the internal source, so cancelling either stops the
            // manager registration's token.
            cancellationToken.Register(()=> {
                _cancellationToken.Cancel();
            });
            SingletonPattern<MongoWatcherManager>.Instance.Register(_identifier,path, id, db, mongoDBChangeCallback, _cancellationToken.Token);

        }

        /// <summary>
        /// The change itself is ignored; any reported change leads to a full re-query.
        /// </summary>
        public async Task Fire(ChangeStreamDocument<BsonDocument> change)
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
            // Results above 50 are logged but still delivered in full.
            if(list.Count > 50)
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Ocorrendo  um monitoramento de listener supeito com retorno de  {list.Count} registros:" + _path);

            var snapshot = new QuerySnapshot(list);
            _callback(snapshot);
        }
        public async Task StopAsync(CancellationToken cancellationToken=default)
        {
            // Unregisters from SelrivoMongo first, then cancels the token held by the watcher
            // manager.
            SingletonPattern<SelrivoMongo>.Instance.UnregisterListener(_identifier);
            _cancellationToken.Cancel();
        }
        public override string ToString()
        {
            // An empty or null id prints "identifier path"; otherwise it prints "identifier
            // path/id".
            if(string.IsNullOrEmpty(_id))
            return Identifier + " " + _path;
            else
            return $"{Identifier} {_path}/{_id}";
        }
    }
}
