#define debug

using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Database.Options;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using MongoDB.Driver.Core.Connections;
using MongoDB.Driver.Core.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;

namespace Selrivo.Core.Database.MongoCast
{
    public class SelrivoMongo : SingletonPattern<SelrivoMongo>
    {
        private MongoClient _client;
        private IMongoDatabase _db;
        private IMongoDatabase? _dbDebug;
        private Thread? _thread;
        private bool _debug = false;

#if debug
        private System.Timers.Timer? aTimer;
        ConcurrentDictionary<string, IChangeListener> _changeListenerMap;
#endif

        protected override void OnCreate()
        {
            base.OnCreate();

            if (SingletonPattern<LanlaRiaConfig>.Instance.Settings.MongoDb != null)
            {
#if debug
                _changeListenerMap = new ConcurrentDictionary<string, IChangeListener>();
#endif

                _db = InitialzeRelease();

#if debug
                this.SetTimer();
#endif
            }
        }
#if debug
        private void SetTimer()
        {
            // Create a timer with a two second interval.
            this.aTimer = new System.Timers.Timer(2000);
            // Hook up the Elapsed event for the timer. 
            this.aTimer.Elapsed += OnTimedEvent;
            this.aTimer.Interval = 30000;
            this.aTimer.AutoReset = true;
            this.aTimer.Enabled = true;
        }

        private void OnTimedEvent(object? sender, ElapsedEventArgs e)
        {
        }

#endif

        private IMongoDatabase InitialzeRelease()
        {
            if (SingletonPattern<LanlaRiaConfig>.Instance.Settings.MongoDb != null)
            {
                var url = SingletonPattern<LanlaRiaConfig>.Instance.Settings.MongoDb.ConnectionString;
                _client = new MongoClient(url);
                return this._client.GetDatabase(SingletonPattern<LanlaRiaConfig>.Instance.Settings.MongoDb.Database);
            }

            return null;

        }

        public IMongoDatabase Db
        {
            get
            {
                return _db;
            }
        }

        public MongoClient MongoClient
        {
            get
            {
                return _client;
            }
        }

        public string ServerName
        { get 
            {
                return "service.example";
            }
        }
        public string ServerNameDebug
        {
            get
            {
                return "service-debug.example";
            }
        }

        public void UnregisterListener(string identifier)
        {
#if debug
            int tries = 0;
            while(true)
            {
                tries++;
                if (tries > 1)
                {
                    SelrivoDebugger.Instance.Log(100, "Rententativa de remover  : "  + tries.ToString(), null, null);
                    Thread.Sleep(50);
                }
                
                IChangeListener? changeListener;
                var sucess = this._changeListenerMap.TryRemove(identifier, out changeListener);
   
                if (sucess || !this._changeListenerMap.ContainsKey(identifier))
                {
                    break;
                }

                if (tries >= 5)
                {
                    break;
                }

            }

            SelrivoDebugger.Instance.Log(1010, "Removido o Listener: " + identifier, null, null);
#endif
        }
#if debug
        private void PrintListeneres()
        {

            SelrivoDebugger.Instance.Log(10, "Quantidade de Listeners: " + _changeListenerMap.Count.ToString(), null, null);
            _changeListenerMap.ToList().ForEach(pair =>
            {
                SelrivoDebugger.Instance.Log(10, pair.Value.ToString() ?? "", pair.Value.ToString(), null);

            });
        }
#endif
        public IChangeListener CreateDocumentListenerNew(IMongoDatabase db, string? identifier, string path, string? id, Action<IDocumentSnapshot> callback, CancellationToken cancellationToken = default)
        {
            return new DocumentListener(identifier, path, id, db, callback, cancellationToken);
        }

        public IChangeListener CreateListener(IMongoDatabase db, string path, List<QueryOperation> queryOperations, Action<IQuerySnapshot> callback, string? identifier = null, CancellationToken cancellationToken = default)
        {
            var query = new Query(path, db) { QueryOperations = queryOperations };
            var listener = new QueryListener(identifier, path, null, db, s => callback(query.GetSnapshotAsync().GetAwaiter().GetResult()), cancellationToken);
            listener.Fire(null);

            return listener;
        }

        public IChangeListener CreateListener(IMongoDatabase db, string path, string id, Action<IDocumentSnapshot> callback, string? identifier = null, CancellationToken cancellationToken = default)
        {
            return this.CreateDocumentListenerNew(db, identifier, path, id, callback, cancellationToken);
        }

        internal IChangeListener CreateListener(IMongoDatabase db, string path, List<QueryOperation> queryOperations, IFindFluent<BsonDocument, BsonDocument> findFluent, Action<IQuerySnapshot> callback, string? identifier = null, CancellationToken cancellationToken = default)
        {
            var query = new Query(path, db) { QueryOperations = queryOperations };
            return new QueryListener(identifier, path, null, db, s => callback(findFluent == default ? query.GetSnapshotAsync().GetAwaiter().GetResult() : new QuerySnapshot(findFluent.ToList())), cancellationToken);
        }

        public IChangeListener CreateListener(IMongoDatabase db, string path, string id, Action<IChangeSnapshot> callback, string? identifier = null, CancellationToken cancellationToken = default)
        {
            return new ChangeListener(identifier, path, id, db, callback, cancellationToken);
        }

        /// <summary>
        /// Register a listener in map.
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="changeListener"></param>
        internal void Register(string identifier, IChangeListener changeListener)
        {
            _changeListenerMap[identifier] = changeListener;
        }
        public void RemoveListener(string identifier)
        {
            if (this._changeListenerMap.ContainsKey(identifier))
            {
                IChangeListener changeListener = null;
                this._changeListenerMap.TryGetValue(identifier, out changeListener);
                if (changeListener != null)
                {
                    changeListener.StopAsync(default(CancellationToken));
                }
            }
        }

    }
}
