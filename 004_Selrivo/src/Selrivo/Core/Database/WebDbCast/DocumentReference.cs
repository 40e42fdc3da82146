/*
 * Gives one document, named by a collection path and an id, remote reads, writes, deletes and live
 * change listening over a shared WebApiConnection. OnSnapshot and Listen follow the same steps:
 * register a ChangeListener, load the full document when it signals a start with a null change,
 * buffer incoming changes until that load finishes, replay the buffer on top of the load, then
 * apply each later change to a cached dictionary and emit a DocumentSnapshot. The cached
 * dictionary and the buffer are fields, so every listener opened on one instance shares them, and
 * the buffer also serves as the lock.
 */
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.WebDbCast
{
    public class DocumentReference : IDocumentReference
    {
        /// <summary>
        /// Latest known document contents, replaced on insert, replace and full loads and changed
        /// in place on updates; snapshots emitted earlier hold this same dictionary, so they see
        /// those in-place changes.
        /// </summary>
        private IDictionary<string, Object> _documentData;
        private readonly string _collectionPath;
        private readonly string _id;
        private readonly WebApiConnection _webApiConnection;
        /// <summary>
        /// Holds changes that arrive before the initial load completes; every listener callback of
        /// this instance locks on it.
        /// </summary>
        private List<ChangeSnapshot> _previousChanges = new();
        public DocumentReference(string collectionPath, string id, WebApiConnection webApiConnection)
        {
            _collectionPath = collectionPath;
            _id = id;
            _webApiConnection = webApiConnection;
        }

        public string Id => _id;

        public ICollectionReference Parent => throw new NotImplementedException("Method not implemented. DocumentReference");

        /// <summary>
        /// For collection "games" and id "42" the path is "games/42"; every remote read and write
        /// uses it.
        /// </summary>
        public string Path => _collectionPath + "/" + _id;

        public bool Exists => throw new NotImplementedException();

        public ICollectionReference Collection(string collectionPath)
        {
            // Subcollection paths nest under this document, for example "games/42/moves".
            return new CollectionReference($"{_collectionPath}/{_id}/{collectionPath}", _webApiConnection);
        }

        public bool IsEqual(IDocumentReference other)
        {
            throw new NotImplementedException("Method not implemented. DocumentReference");
        }

        public Func<Action<DocumentSnapshot>, Action<Exception>, Action, Action> OnSnapshot(Action<DocumentSnapshot> onNext, Action<Exception> onError = null, Action onCompletion = null)
        {
            // Applies one change to the cached dictionary and reports the result through onNext;
            // it runs either while the buffer is replayed or directly once buffering is over.
            var handleChange = (ChangeSnapshot change) =>
            {
                // Writes a trace line to the console only for paths containing "check".
                if (Path.Contains("check"))
                    Console.WriteLine("Handling change for " + Path);
                switch (change.operationType)
                {
                    case 0: // insert operation
                        _documentData = change.fullDocument;
                        onNext(new DocumentSnapshot(_documentData));
                        break;

                    case 1: // update operation
                        // An update carries only changed fields, so it can be merged only into a
                        // cached copy; fields are set first and removed after, so a field listed
                        // in both ends up absent.
                        if (_documentData != null)
                        {
                            _documentData.MergeUpdatedFields(change.updateDescription.UpdatedFields);
                            _documentData.RemoveFields(change.updateDescription.RemovedFields);
                            onNext(new DocumentSnapshot(_documentData));
                        }
                        else
                        {
                            // With nothing cached yet, the full document is fetched and emitted in
                            // place of the partial update.
                            _webApiConnection.GetDocumentSnapShotAsync(Path).ContinueWith((task) =>
                            {
                                _documentData = task.Result;
                                onNext(new DocumentSnapshot(_documentData));
                            });
                        }
                        break;

                    case 2: // replace operation
                        _documentData = change.fullDocument;
                        onNext(new DocumentSnapshot(_documentData));
                        break;

                    case 3: // delete operation
                        // A snapshot with no data reports Exists as false.
                        onNext(new DocumentSnapshot(null));
                        break;

                    default:
                        // Unknown operation codes throw inside the listener callback.
                        throw new NotImplementedException("Change operation not implemented: " + change.operationType);
                }
            };
            // started records that a load was begun; countStart counts start signals and is set to
            // 10 once a load has run, which makes every later change skip the buffer.
            bool started = false;
            int countStart = 0;
            // A null change is taken as the cue to load the whole document; any other change is
            // buffered or applied depending on countStart.
            ChangeListener changeListener = new(_collectionPath, _id, [], _webApiConnection, (ChangeSnapshot change) =>
            {
                if (change == null)
                {
                    started = true;
                    // Each start signal adds one, so after two signals whose loads have not yet
                    // finished, later changes are applied directly instead of buffered.
                    countStart++;
                    _webApiConnection.GetDocumentSnapShotAsync(Path).ContinueWith((task) =>
                    {
                        // Taking the same lock as the buffering branch keeps new changes from
                        // slipping in between the load result and the replay.
                        lock (_previousChanges)
                        {
                            // A failed load still replays the buffer, onto whatever was cached
                            // before.
                            if (task.IsFaulted)
                                onError?.Invoke(task.Exception);
                            else
                            {
                                _documentData = task.Result;
                                onNext(new DocumentSnapshot(_documentData));
                            }
                            // Buffered changes are replayed in arrival order so the loaded
                            // document is brought up to date.
                            foreach (var ch in _previousChanges)
                            {
                                handleChange(ch);
                            }
                            _previousChanges.Clear();
                            countStart = 10;
                        }
                    });
                }
                else
                {
                    lock (_previousChanges)
                    {
                        // Until the first load ends (count below 2) changes are only buffered, to be
                        // replayed on top of it; past 1000 buffered changes the count is pushed to 11
                        // so buffering stops.
                        if (countStart < 2)
                        {
                            _previousChanges.Add(change);
                            if (_previousChanges.Count > 1000)
                                countStart = 11;
                        }
                        else
                        {
                            handleChange(change);
                            if (_previousChanges.Count > 0)
                                _previousChanges.Clear();
                        }
                    }
                }
            });
            // Registration comes after the handler is fully built, so the first event already
            // finds the buffer and counters in place.
            _webApiConnection.AddListener(changeListener);
            // If no start signal has come within one second, the load is triggered here by firing
            // a null change; if a load was already begun, buffering is switched off even while
            // that load may still be running.
            Task.Delay(1000).ContinueWith((_) =>
            {
                if (!started)
                {
                    changeListener.Fire(null);
                }
                else
                {
                    countStart = 10;
                }
            });
            // Calling the returned function removes the listener; the Action it returns does the same.
            Action stop = () => changeListener.StopAsync();
            return (_, _, _) => { stop(); return stop; };
        }

        /// <summary>
        /// One-off read; it leaves the cached data used by the listeners untouched.
        /// </summary>
        public async Task<IDocumentSnapshot> GetSnapshotAsync()
        {
            return new DocumentSnapshot(await _webApiConnection.GetDocumentSnapShotAsync(Path));
        }

        public async Task<IDocumentSnapshot> GetSnapshotSpecificFieldsAsync(string[] fields)
        {
            return new DocumentSnapshot(await _webApiConnection.GetSnapshotSpecificFieldsAsync(Path, fields));
        }

        public async Task<IWriteResult> SetAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default)
        {
            // Merge mode is refused; a plain set sends the whole object to the document path.
            if (options?.Merge == true)
                throw new NotImplementedException("SetOptions not implemented.");
            await _webApiConnection.SetDocumentAsync(Path, documentData);
            return new WriteResult();
        }
        public async Task<IWriteResult> SetFieldsAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default)
        {
            // Any options object, merge or not, is refused.
            if (options != null)
                throw new NotImplementedException("SetOptions not implemented.");
            await _webApiConnection.SetFieldsDocumentAsync(Path, documentData);
            return new WriteResult();
        }

        public async Task<IWriteResult> DeleteAsync()
        {
            await _webApiConnection.DeleteDocumentAsync(Path);
            return new WriteResult();
        }

        public IChangeListener Listen(Func<IDocumentSnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Same steps as OnSnapshot, but changes go to callback, a failed initial load is logged
        /// through SelrivoDebugger rather than passed to an error handler, and the ChangeListener
        /// itself is returned for the caller to stop.
        /// </summary>
        public IChangeListener Listen(Action<IDocumentSnapshot> callback, CancellationToken cancellationToken = default)
        {
            var handleChange = (ChangeSnapshot change) =>
            {
                if (Path.Contains("check"))
                    Console.WriteLine("Handling change for " + Path);
                switch (change.operationType)
                {
                    case 0: // insert operation
                        _documentData = change.fullDocument;
                        callback(new DocumentSnapshot(_documentData));
                        break;

                    case 1: // update operation
                        if (_documentData != null)
                        {
                            _documentData.MergeUpdatedFields(change.updateDescription.UpdatedFields);
                            _documentData.RemoveFields(change.updateDescription.RemovedFields);
                            callback(new DocumentSnapshot(_documentData));
                        }
                        else
                        {
                            _webApiConnection.GetDocumentSnapShotAsync(Path).ContinueWith((task) =>
                            {
                                _documentData = task.Result;
                                callback(new DocumentSnapshot(_documentData));
                            });
                        }
                        break;

                    case 2: // replace operation
                        _documentData = change.fullDocument;
                        callback(new DocumentSnapshot(_documentData));
                        break;

                    case 3: // delete operation
                        callback(new DocumentSnapshot(null));
                        break;

                    default:
                        throw new NotImplementedException("Change operation not implemented: " + change.operationType);
                }
            };
            bool started = false;
            int countStart = 0;
            ChangeListener changeListener = new(_collectionPath, _id, [], _webApiConnection, (ChangeSnapshot change) =>
            {
                if (change == null)
                {
                    started = true;
                    countStart++;
                    _webApiConnection.GetDocumentSnapShotAsync(Path).ContinueWith((task) =>
                    {
                        lock (_previousChanges)
                        {
                            if (task.IsFaulted)
                                SelrivoDebugger.Instance.LogError("Falha na carga inicial de " + Path, task.Exception);
                            else
                            {
                                _documentData = task.Result;
                                callback(new DocumentSnapshot(_documentData));
                            }
                            foreach (var ch in _previousChanges)
                            {
                                handleChange(ch);
                            }
                            _previousChanges.Clear();
                            countStart = 10;
                        }
                    });
                }
                else
                {
                    lock (_previousChanges)
                    {
                        // Until the first load ends changes are only buffered, to be replayed on top of it.
                        if (countStart < 2)
                        {
                            _previousChanges.Add(change);
                            if (_previousChanges.Count > 1000)
                                countStart = 11;
                        }
                        else
                        {
                            handleChange(change);
                            if (_previousChanges.Count > 0)
                                _previousChanges.Clear();
                        }
                    }
                }
            });
            _webApiConnection.AddListener(changeListener);
            // Same one-second fallback as in OnSnapshot: fire the start signal if none came,
            // otherwise stop buffering.
            Task.Delay(1000).ContinueWith((_) =>
            {
                if (!started)
                {
                    changeListener.Fire(null);
                }
                else
                {
                    countStart = 10;
                }
            });
            return changeListener;
        }

        public T GetValue<T>(string key)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ICollectionReference> ListCollections()
        {
            throw new NotImplementedException();
        }

        public Task<IWriteResult> UnsetFieldsAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }
    }
}
