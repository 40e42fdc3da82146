/*
 * Watches one MongoDB document and passes its current state to a callback as a snapshot. The
 * constructor builds a query on the document's _id and registers a change callback with the shared
 * MongoWatcherManager, which calls Fire for each change. Fire reports a null snapshot when a
 * change marks the document removed; otherwise it re-reads the document. Cancelling either the
 * caller's token or calling StopAsync cancels the internal token given to the manager, which ends
 * the registration.
 */
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.MongoCast
{
  internal partial class DocumentListener : IChangeListener
  {
    private Action<IDocumentSnapshot> _callback;
    /// <summary>
    /// Owned source whose token goes to the manager; cancelling it, via StopAsync or the caller's
    /// token, ends the watcher registration.
    /// </summary>
    private CancellationTokenSource _cancellationToken = new CancellationTokenSource();
    private MongoRegister _mongoRegister;
    private IMongoCollection<BsonDocument> _collection;
    /// <summary>
    /// Built once and re-run on every change, so each snapshot holds the stored document rather
    /// than the change event's fields.
    /// </summary>
    private IFindFluent<BsonDocument, BsonDocument> _findFluent;

    private string _id;
    private string _path;
    private string _identifier;
    public DocumentListener(string identifier, string path, string id, IMongoDatabase db, Action<IDocumentSnapshot> callback, CancellationToken cancellationToken)
    {
      _id = id;
      _path = path;
      _identifier = MongoWatcher.ValidateIdentifier(identifier);

      Commom.SingletonPattern<SelrivoMongo>.Instance.Register(_identifier, this);
      _callback = callback;
      _mongoRegister = MongoUtil.ConvertPathToMongoRegister(path, id);
      _collection = db.GetCollection<BsonDocument>(_mongoRegister.CollectionName);
      BsonDocument find = new BsonDocument();
      find.Add(
          "_id",
          BsonString.Create(_mongoRegister.DocId)
          );
      _findFluent = _collection.Find(find);
      var mongoCallback = new Action<ChangeStreamDocument<BsonDocument>>(changeSnapshot =>
      {
        Fire(changeSnapshot);
      });
      // Links the caller's token to the owned source so both cancellation paths end the same
      // registration.
      cancellationToken.Register(() =>
      {
        _cancellationToken.Cancel();
      });
      Commom.SingletonPattern<MongoWatcherManager>.Instance.Register(_identifier, path, id, db, mongoCallback, _cancellationToken.Token);
    }

    public string Identifier => _identifier;
    /// <summary>
    /// Always completed; the actual listening runs in the watcher registered with the manager.
    /// </summary>
    public Task ListenerTask => Task.CompletedTask;

    public async Task Fire(ChangeStreamDocument<BsonDocument> change)
    {
      // Only update events carry an UpdateDescription, so inserts and replaces skip this and
      // re-read. AsBoolean throws if _removed holds a non-boolean.
      if (change.UpdateDescription != null &&
          change.UpdateDescription.UpdatedFields.TryGetValue("_removed", out var removedValue) &&
          removedValue.AsBoolean)
      {
        // Documento foi marcado como removido
        _callback(new DocumentSnapshot(null)); // sinaliza exclusão
        return;
      }
     
      BsonDocument result = null;
      // Keeps the last match; _id is unique, so result is the document or null when it no longer
      // exists.
      using (var cursor = _findFluent.ToCursor())
      {
        while (cursor.MoveNext())
        {
          foreach (var doc in cursor.Current)
          {
            result = doc;
          }
        }
      }
      _callback(new DocumentSnapshot(result));
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
      Commom.SingletonPattern<SelrivoMongo>.Instance.UnregisterListener(_identifier);
      _cancellationToken.Cancel();
    }

    public override string ToString()
    {
      return $"{Identifier} {_path}/{_id}";
    }
  }
}
