/*
 * Keeps change callbacks keyed by document id and by subscriber identifier, plus a reverse map
 * from identifier to document id. Fire sends a change first to the subscribers of that document,
 * then to root subscribers stored under "". Unregister uses the reverse map to find the bucket,
 * removes the endpoint, drops a bucket once it is empty and returns how many document buckets
 * remain.
 */
using Selrivo.Core.Database.MongoModel;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Selrivo.Core.Database.MongoCast
{
  public class MongoWatcherElement
  {
    /// <summary>
    /// Outer key is the document id, with "" for root subscribers; inner key is the subscriber
    /// identifier.
    /// </summary>
    ConcurrentDictionary<string, ConcurrentDictionary<string, MongoWatcherElementEndPoint>> _watcherDocuments =
      new ConcurrentDictionary<string, ConcurrentDictionary<string, MongoWatcherElementEndPoint>>();
    ConcurrentDictionary<string, string> _identifierDic = new ConcurrentDictionary<string, string>();

    public MongoWatcherElement()
    {
    }

    /// <summary>
    /// Endpoints for the specific document fire first, then the root ("") endpoints. With docId ""
    /// both lookups hit the same dictionary, so the root lookup is skipped and each root subscriber
    /// runs only once.
    /// </summary>
    internal void Fire(string docId, ChangeStreamDocument<BsonDocument> change)
    {
      var endPointsDocTask = _watcherDocuments.GetValueOrDefault(docId);
      if (endPointsDocTask != null)
        foreach (var endpoint in endPointsDocTask.Values)
          endpoint.Fire(change);

      var endPointsRootTask = _watcherDocuments.GetValueOrDefault("");
      if (endPointsRootTask != null && docId != "")
        foreach (var endpoint in endPointsRootTask.Values)
          endpoint.Fire(change);
    }

    /// <summary>
    /// A repeated identifier keeps its first endpoint and first document id, because GetOrAdd
    /// ignores the new values.
    /// </summary>
    internal void RegisterDocument(string identifier, string docId, Action<ChangeStreamDocument<BsonDocument>> callback)
    {
      if (!_watcherDocuments.ContainsKey(docId))
        _watcherDocuments[docId] = new ConcurrentDictionary<string,MongoWatcherElementEndPoint>();
      var endpoint = new MongoWatcherElementEndPoint(callback);
      _watcherDocuments[docId].GetOrAdd(identifier, endpoint);
      _identifierDic.GetOrAdd(identifier, docId);
    }

    /// <summary>
    /// Each removal is retried for up to six attempts, and it counts as done if the key is already
    /// absent. An unknown identifier removes nothing and just returns the current bucket count.
    /// </summary>
    internal int Unregister(string identifier)
    {
      var removed = false;
      int count = 0;
      var docId = _identifierDic.GetValueOrDefault(identifier, "NOT_HAVE");
      if (docId != "NOT_HAVE")
      {
        count = 0;
        do
        {
          removed = _identifierDic.TryRemove(identifier, out _);
          if (!removed)
            removed = !_identifierDic.ContainsKey(identifier);
          if (removed)
            break;
        } while (count++ < 5);

        removed = false;
        count = 0;
        do
        {
          removed = _watcherDocuments[docId].TryRemove(identifier, out _);
          if (!removed)
            removed = !_watcherDocuments[docId].ContainsKey(identifier);
          if (removed)
            break;
        } while (count++ < 5);

        // Dropping the empty bucket keeps Fire from looking it up and lowers the returned count.
        if (_watcherDocuments[docId].Count == 0) { 
          do
          {
            removed = _watcherDocuments.TryRemove(docId, out _);
            if (!removed)
              removed = !_watcherDocuments.ContainsKey(docId);
            if (removed)
              break;
          } while (count++ < 5);
        }
      }
      return _watcherDocuments.Count;
    }
  }

  /// <summary>
  /// Wraps one callback. Fire runs it synchronously, so an exception thrown there stops the
  /// remaining endpoints in MongoWatcherElement.Fire's loop.
  /// </summary>
  public class MongoWatcherElementEndPoint
  {
    Action<ChangeStreamDocument<BsonDocument>> _callback;
    CancellationToken _cancellationToken;
    Action _unregisterCallback;

    public MongoWatcherElementEndPoint(Action<ChangeStreamDocument<BsonDocument>> callback)
    {
      _callback = callback;
    }

    internal void Fire(ChangeStreamDocument<BsonDocument> change)
    {
      _callback(change);
    }
  }
}
