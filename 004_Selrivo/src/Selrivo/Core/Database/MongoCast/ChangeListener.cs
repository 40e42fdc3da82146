/*
 * Turns raw change-stream events for one path, and optionally one document id, into ChangeSnapshot
 * objects for a caller-supplied callback. The constructor settles the identifier, registers the
 * listener with SelrivoMongo, links the caller's token to its own token source, hands a forwarding
 * callback to MongoWatcherManager, and then invokes the callback once with null. Fire stamps each
 * snapshot with a process-wide sequence number and reports a soft-removed document as
 * operationType 3. StopAsync unregisters the identifier and cancels the watch token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Commom;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.Database.MongoCast;
internal class ChangeListener : IChangeListener, IDisposable
{
    /// <summary>
    /// Passed to the watcher manager; StopAsync cancels it, and so does cancellation of the
    /// caller's token through the registration in the constructor.
    /// </summary>
    CancellationTokenSource _cancellationToken = new CancellationTokenSource();
    Action<IChangeSnapshot> _callback;
    string _identifier;
    /// <summary>
    /// Shared by every instance; Interlocked.Increment(...) - 1 numbers events from 0, so the first
    /// snapshot gets 0 and the second gets 1.
    /// </summary>
    static long messageId;


    public ChangeListener(string identifier, string path, string id, IMongoDatabase db, Action<IChangeSnapshot> callback, CancellationToken cancellationToken)
    {
        _path = path;
        _id = id;
        // A null or empty identifier is replaced by a generated one such as "server#1".
        _identifier = MongoWatcher.ValidateIdentifier(identifier);

        SelrivoMongo.Instance.Register(_identifier, this);

        _callback = callback;

        Action<ChangeStreamDocument<BsonDocument>> mongoCallback = (changeSnapshot) =>
        {
            Fire(changeSnapshot);
        };

        cancellationToken.Register(() =>
        {
            _cancellationToken.Cancel();
        });

        MongoWatcherManager.Instance.Register(_identifier, path, id, db, mongoCallback, _cancellationToken.Token);

        // The null call comes after registration and before any change, so the callback must
        // accept null.
        _callback(null);
    }

    public Task ListenerTask => Task.CompletedTask;

    public string Identifier => _identifier;

    public void Dispose()
    {
    }

    public async Task Fire(ChangeStreamDocument<BsonDocument> change)
    {
        ChangeSnapshot changeSnapshot = new()
        {
            fullDocument = change.FullDocument,
            operationType = (int)change.OperationType,
            updateDescription = change.UpdateDescription,
            collectionName = change.CollectionNamespace.CollectionName,
            documentKey = change.DocumentKey,
            messageId = Interlocked.Increment(ref messageId) - 1,
        };

        // An update that sets "_removed" to true, or a replace whose new document has "_removed"
        // true, is reported as 3. An update with "_removed" false keeps its own type.
        if (change.OperationType == ChangeStreamOperationType.Update &&
            change.UpdateDescription.UpdatedFields.TryGetValue("_removed", out var removedValue))
        {
            if (removedValue.AsBoolean)
                changeSnapshot.operationType = 3;
        }
        else if (change.OperationType == ChangeStreamOperationType.Replace &&
                 change.FullDocument.TryGetValue("_removed", out removedValue) &&
                 removedValue.AsBoolean)
        {
            changeSnapshot.operationType = 3;
        }

        _callback(changeSnapshot);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        SelrivoMongo.Instance.UnregisterListener(_identifier);
        _cancellationToken.Cancel();
    }
    ~ChangeListener()
    {
    }

    string _path, _id;

    public override string ToString()
    {
        // With no id this gives "server#1 users"; with id "42" it gives "server#1 users/42".
        if (string.IsNullOrEmpty(_id))
            return Identifier + " " + _path;
        else
            return $"{Identifier} {_path}/{_id}";
    }
}
