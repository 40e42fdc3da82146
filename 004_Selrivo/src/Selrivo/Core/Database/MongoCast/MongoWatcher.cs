/*
 * Watches one collection's change stream on a background task that the constructor starts, and
 * routes each change by the document _id. The part of the _id before its last '#' selects a
 * MongoWatcherElement, and the rest is the document id. Register stores a listener under its path
 * and maps identifier to path. Unregister uses that map to remove the listener, drops the path
 * entry once it is empty, and returns how many paths remain. The loop reopens the stream after
 * failures until StopAsync cancels it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.Database.MongoCast;

internal class MongoWatcher
{
    string _collectionName;
    IMongoDatabase _mongoDatabase;

    /// <summary>
    /// Maps path prefix to the element that holds that path's document registrations.
    /// </summary>
    ConcurrentDictionary<string, MongoWatcherElement> _watcherElements = new();
    /// <summary>
    /// Maps identifier to path, so Unregister can find the element from the identifier alone.
    /// </summary>
    ConcurrentDictionary<string, string> _identityDic = new();
    /// <summary>
    /// Register and the element update and removal in Unregister run under this lock, so a path
    /// entry is not removed while another listener is being added to it.
    /// </summary>
    readonly object _pathLock = new();
    CancellationTokenSource _cts = new CancellationTokenSource();
    static long _count = 0;
    public MongoWatcher(string collectionName, IMongoDatabase mongoDatabase)
    {
        _collectionName = collectionName;
        _mongoDatabase = mongoDatabase;

        // Not awaited, so the constructor returns before the stream is open.
        _ = Task.Run(StartAsync);
    }

    ~MongoWatcher()
    {
    }

    async Task StartAsync()
    {
        var collection = _mongoDatabase.GetCollection<BsonDocument>(_collectionName);
        // Each pass opens a new cursor. Whether the cursor ends or throws, the thread sleeps 500
        // ms and retries until _cts is cancelled.
        do
        {
            try
            {
                using var cursor = collection.Watch(cancellationToken: _cts.Token); 

                SelrivoDebugger.Instance.Log(230, "\r\n Ligou escuta em : " + _collectionName);
                // Enumeration blocks this thread between batches. Each change is dispatched
                // without awaiting it.
                foreach (var change in cursor.ToEnumerable(_cts.Token))
                {
                    SelrivoDebugger.Instance.Log(230, "\r\nChegou dados em : " + _collectionName);
                    SelrivoDebugger.Instance.Log(230, ToString(change));
                    _ = Fire(change);
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised by cancellation are not logged; any other failure is logged
                // before the retry.
                if(!_cts.IsCancellationRequested)
                    SelrivoDebugger.Instance.Log(100, "Reconectando lister no banco " + _collectionName);
            }
            Thread.Sleep(500);
        }
        while (!_cts.IsCancellationRequested);
    }

    /// <summary>
    /// Builds log text. The inner try keeps a failure reading UpdateDescription from losing the
    /// rest, and any other failure returns the exception message instead of throwing.
    /// </summary>
    string ToString(ChangeStreamDocument<BsonDocument> change)
    {
        try
        {
            string msg = "Chegou notificação de alteração:";
            if (change.FullDocument != null)
                msg += "FullDocument: " + change.FullDocument.ToString() + "\n";
            msg += "OperationType: " + change.OperationType.ToString() + "\n\n";

            try
            {
                if (change.UpdateDescription != null)
                {
                    msg += "RemovedFields: " + change.UpdateDescription.RemovedFields.ToString() + "\n";
                    msg += "UpdatedFields: " + change.UpdateDescription.UpdatedFields.ToString() + "\n";
                }

            }
            catch {}
            msg += "CollectionName: " + change.CollectionNamespace.CollectionName.ToString() + "\n";
            msg += "DocumentKey: " + change.DocumentKey.ToString() + "\n";
            return msg;
        }
        catch (System.Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task Fire(ChangeStreamDocument<BsonDocument> change)
    {
        // The key must be a BSON string. For "orders#a#17" the path is "orders#a" and the document
        // id is "17"; for "17" the path is "" and the document id is "17".
        string rawId = change.DocumentKey.GetValue("_id").AsString;
        int idx = rawId.LastIndexOf('#');
        string parhId = "";
        string docId;
        if (idx >= 0)
        {
            parhId = rawId.Substring(0, idx);
            docId = rawId.Substring(idx + 1);
        }
        else
        {
            docId = rawId;
        }

        // Changes whose path has no registered element are dropped.
        if (_watcherElements.ContainsKey(parhId))
            _watcherElements[parhId].Fire(docId, change);
    }

    /// <summary>
    /// Uses a counter shared across all watchers: the first empty identifier becomes "server#1",
    /// the next "server#2".
    /// </summary>
    public static string ValidateIdentifier(string identifier)
    {
        if (string.IsNullOrEmpty(identifier))
            return "server#" + ++_count;
        else
            return identifier;
    }

    internal void Register(string identifier, string parhId, string docId, Action<ChangeStreamDocument<BsonDocument>> callback)
    {
        lock (_pathLock)
        {
            // A null docId is stored as "".
            _watcherElements
                   .GetOrAdd(parhId, _ => new MongoWatcherElement())
                   .RegisterDocument(identifier, docId ?? "", callback);
            // If the identifier is already mapped, GetOrAdd keeps its first path.
            _identityDic.GetOrAdd(identifier, parhId);
        }
    }

    internal int Unregister (string identifier)
    {
        // An unknown identifier changes nothing, and only the path count is returned.
        var c = _identityDic.GetValueOrDefault(identifier);
        bool succ = false;
        int retry = 0;
        if (c != null)
        {
            retry = 0;
            // Makes up to six removal attempts. The removal counts as done once the key is absent,
            // even if another thread removed it.
            do
            {
                succ = _identityDic.TryRemove(identifier, out _);
                if (!succ) succ |= !_identityDic.ContainsKey(identifier);
                if (succ) break;
            }
            while (retry++ < 5);


            lock (_pathLock)
            {
                var watcher = _watcherElements[c];
                // The element returns its remaining registrations; at 0 the whole path entry is
                // removed.
                var el = watcher.Unregister(identifier);
                if (el == 0)
                {
                    retry = 0;
                    do
                    {
                        succ = _watcherElements.TryRemove(c, out _);
                        if (!succ) succ |= !_watcherElements.ContainsKey(identifier);
                        if (succ) break;
                    }
                    while (retry++ < 5);
                }
            }
        }
        // Counts paths still being routed after this removal.
        return _watcherElements.Count;
    }

    internal void StopAsync()
    {
        // One token stops both the cursor enumeration and the reconnect loop.
        _cts.Cancel();
    }
}
