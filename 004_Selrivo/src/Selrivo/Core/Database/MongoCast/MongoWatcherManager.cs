/*
 * Shares one MongoWatcher per collection among all listeners. Register resolves the collection
 * from the path and id, gets or creates that collection's watcher, attaches the callback and
 * records which collection the identifier belongs to. When the caller's token is cancelled, it
 * drops that record and unregisters the identifier from the watcher. The watcher is removed and
 * stopped only when Unregister returns 0.
 */
using Selrivo.Core.Commom;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Selrivo.Core.Database.MongoCast
{
  public class MongoWatcherManager : SingletonPattern<MongoWatcherManager>
  {
    /// <summary>
    /// Keyed by collection name, so listeners on the same collection share one watcher.
    /// </summary>
    private ConcurrentDictionary<string, MongoWatcher> _watchers { get; set; } = new ConcurrentDictionary<string, MongoWatcher>();
    /// <summary>
    /// Maps an identifier to its collection; GetOrAdd keeps the first mapping if an identifier
    /// registers twice.
    /// </summary>
    private ConcurrentDictionary<string, string> _identifierDic = new ConcurrentDictionary<string, string>();
    private readonly object _watcherLock = new object();
    public void Register(string identifier, string path, string id, IMongoDatabase db, Action<ChangeStreamDocument<BsonDocument>> callback, CancellationToken cancellationToken)
    {
      var mongoRegister = MongoUtil.ConvertPathToMongoRegister(path, id);
      // The lock makes creating or reusing a watcher and attaching to it atomic with the removal
      // in the cancellation callback, so a listener never attaches to a watcher being removed.
      lock (_watcherLock)
      {
        _watchers.GetOrAdd(mongoRegister.CollectionName, (key) =>
        {
          return new MongoWatcher(key, db);
        }).Register(identifier, mongoRegister.PathId, id, callback);
        _identifierDic.GetOrAdd(identifier, mongoRegister.CollectionName);
      }

      // If the token is already cancelled, this runs at once on the registering thread.
      cancellationToken.Register(() =>
      {
        int removeCount = 0;
        bool isRemoved = false;
        removeCount = 0;
        // Up to six attempts, sleeping 50 ms after each failure; an absent key also counts as
        // removed.
        do
        {
          isRemoved = _identifierDic.TryRemove(identifier, out var _);
          if (!isRemoved)
          {
            isRemoved |= !_identifierDic.ContainsKey(identifier);
          }
          if (!isRemoved)
          {
            Thread.Sleep(50);
          }
          if (isRemoved) break;
        }
        while (removeCount++ < 5);

        lock (_watcherLock)
        {
          // The whole check-and-remove runs under the same lock as registration.
          if (_watchers.ContainsKey(mongoRegister.CollectionName) && _watchers[mongoRegister.CollectionName].Unregister(identifier) == 0)
          {
            removeCount = 0;
            do
            {
              // Same bounded retry as above; the watcher is stopped only by the attempt that
              // actually removed it.
              isRemoved = _watchers.TryRemove(mongoRegister.CollectionName, out var watcher);
              if (!isRemoved)
              {
                isRemoved |= !_watchers.ContainsKey(mongoRegister.CollectionName);
              }
              else
              {
                watcher.StopAsync();
              }
              if (isRemoved) break;
            }
            while (removeCount++ < 5);
          }
        }
      });
    }
  }
}
