/*
 * Builds query descriptions as lists of QueryOperation records, then either sends them with the
 * path to a WebApiConnection for counts and snapshots or evaluates them in memory against
 * documents held locally. Each builder call returns a new Query whose operation list extends the
 * current one, so earlier queries keep their own lists. Listen registers a ChangeListener and
 * buffers incoming changes until an initial snapshot loads. After that it keeps a local copy of
 * the documents current and re-runs ApplyQueryOperations after each change before calling back.
 * The buffer list is also the lock shared by the change callback and the load continuation.
 */
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Selrivo.Core.Database.WebDbCast.QuerySnapshot;

namespace Selrivo.Core.Database.WebDbCast
{
    public class Query : IQuery
    {
        public string Path { get; }

        /// <summary>
        /// Starts empty, so a query built with null operations still has a list to read and extend.
        /// </summary>
        public List<QueryOperation> QueryOperations { 
            get; 
            private set;
        } = new List<QueryOperation>();

        /// <summary>
        /// Shared by reference with every query derived from this one through the builder methods
        /// and the copy constructor.
        /// </summary>
        protected WebApiConnection _webApiConnection;
        /// <summary>
        /// Local copy of the documents, filled by the initial load in Listen and updated by each
        /// change; ApplyQueryOperations filters it.
        /// </summary>
        private List<IDictionary<string, object>> _documentData = new List<IDictionary<string, object>>();
        /// <summary>
        /// Last result passed to the Listen callback; only the insert case compares against it, to
        /// skip a callback when the filtered result holds the same document objects in the same
        /// order.
        /// </summary>
        private List<object> _previousFinalDocumentData = new List<object>();
        /// <summary>
        /// Holds changes that arrive before the initial load ends, and is also the lock object for
        /// the change callback and the load continuation.
        /// </summary>
        private List<ChangeSnapshot> _previousChanges = new List<ChangeSnapshot>();

        /// <summary>
        /// A non-null list is stored as given rather than copied, so later changes to the caller's
        /// list show up here; null keeps the empty default.
        /// </summary>
        public Query(string path, List<QueryOperation> queryOperations, WebApiConnection webApiConnection)
        {
            Path = path;
            _webApiConnection = webApiConnection;
            if (queryOperations != null)
            {
                QueryOperations = queryOperations;
            }
        }

        /// <summary>
        /// Copies the operation list into a new list, so adding to it leaves the source query
        /// unchanged, but the QueryOperation objects and the connection are shared; local documents
        /// and listener state are not carried over.
        /// </summary>
        public Query(Query query)
        {
            Path = query.Path;
            _webApiConnection = query._webApiConnection;
            QueryOperations = new List<QueryOperation>();
            this.QueryOperations.AddRange(query.QueryOperations);
        }

        /// <summary>
        /// The collection expression builds a new list of the current operations plus the new one,
        /// so this query is left as it was.
        /// </summary>
        public IQuery Where(string fieldPath, string opStr, object value)
        {
            QueryOperation queryOperation = new QueryOperation
            {
                key = "where",
                fieldPath = fieldPath,
                opStr = opStr,
                value = value
            };

            return new Query(Path, [.. QueryOperations, queryOperation], _webApiConnection);
        }

        public IQuery OrderBy(string fieldPath, string directionStr = null)
        {
            QueryOperation operation = new QueryOperation
            {
                key = "orderBy",
                fieldPath = fieldPath,
                directionStr = directionStr
            };

            return new Query(Path, [.. QueryOperations, operation], _webApiConnection);
        }

        public IQuery Limit(int limit)
        {
            QueryOperation operation = new QueryOperation
            {
                key = "limit",
                limit = limit
            };

            return new Query(Path, [.. QueryOperations, operation], _webApiConnection);
        }

        /// <summary>
        /// Stores the count in value, not in limit; ApplyQueryOperations throws when a skip
        /// operation is present.
        /// </summary>
        public IQuery Skip(int index)
        {
            QueryOperation operation = new QueryOperation
            {
                key = "skip",
                value = index,
            };

            return new Query(Path, [.. QueryOperations, operation], _webApiConnection);
        }

        /// <summary>
        /// Only the first argument is kept; a call with a single string argument resolves to the
        /// StartAt(string) overload instead.
        /// </summary>
        public IQuery StartAt(params object[] fieldValues)
        {
            QueryOperation operation = new QueryOperation
            {
                key = "startAt",
                value = fieldValues[0],
            };

            return new Query(Path, [.. QueryOperations, operation], _webApiConnection);
        }

        public IQuery StartAfter(params object[] fieldValues)
        {
            throw new NotImplementedException("Method not implemented. Query");
        }

        public IQuery EndBefore(params object[] fieldValues)
        {
            throw new NotImplementedException("Method not implemented. Query");
        }

        public IQuery EndAt(params object[] fieldValues)
        {
            throw new NotImplementedException("Method not implemented. Query");
        }

        public bool IsEqual(IQuery other)
        {
            throw new NotImplementedException("Method not implemented. Query");
        }

        /// <summary>
        /// The count comes from the connection for this path and operation list; the local
        /// documents are not consulted.
        /// </summary>
        public async Task<int> CountAsync()
        {
            return await _webApiConnection.GetQueryCountAsync(Path, QueryOperations);
        }

        /// <summary>
        /// Applies the operations in memory to the locally held documents. Order is fixed by kind,
        /// not by the order they were added: orderBy, startAt, whereEqualTo, where, then limit.
        /// </summary>
        public List<IDictionary<string, object>> ApplyQueryOperations()
        {
            // With no operations the held list itself is returned, not a copy, so the caller
            // shares it with the local state.
            if (QueryOperations == null || !QueryOperations.Any())
            {
                return _documentData;
            }
            // Later steps replace result with new lists, so _documentData is never reordered or
            // filtered in place.
            var result = new List<IDictionary<string, object>>(_documentData);
            // Counts every operation a loop handled, compared with the total at the end so that a
            // kind no loop handles, such as endAt, makes the method throw. Example: orderBy, where
            // "==" and limit 2 give a count of 3 and pass; adding endAt gives 4 operations against
            // a count of 3.
            var appliedCount = 0;

            foreach (var op in QueryOperations.Where(x => x.key == "orderBy"))
            {
                // Any direction other than "desc", including null, sorts ascending by the field's
                // value; a document lacking the field makes the dictionary indexer throw.
                if (op.directionStr == "desc")
                    result = result.OrderByDescending(x => x[op.fieldPath.ToString()]).ToList();
                else
                    result = result.OrderBy(x => x[op.fieldPath.ToString()]).ToList();
                appliedCount++;
            }
            foreach (var op in QueryOperations.Where(x => x.key == "startAt"))
            {
                // Compares the string form of each "_id" with the string form of the value through
                // string.CompareTo and keeps those that sort at or after it, whatever field was
                // ordered.
                result = result.Where(x => x["_id"].ToString().CompareTo(op.value.ToString()) >= 0).ToList();
                appliedCount++;
            }
            foreach (var op in QueryOperations.Where(x => x.key == "whereEqualTo"))
            {
                // Matches by string form and ignores case, so 5 equals "5" and "ABC" equals "abc".
                result = result.Where(x => x[op.fieldPath.ToString()].ToString().Equals(op.value.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                appliedCount++;
            }
            foreach (var op in QueryOperations.Where(x => x.key == "skip"))
            {
                throw new NotImplementedException();
            }
            foreach (var op in QueryOperations.Where(x => x.key == "where"))
            {
                // An opStr other than "==" or "containsSimilar", or containsSimilar with a null or
                // empty value, filters nothing but still counts as applied.
                if (op.opStr == "==")
                {
                    result = result.Where(x => x[op.fieldPath.ToString()].ToString().Equals(op.value.ToString(), StringComparison.OrdinalIgnoreCase)).ToList();
                }
                else if (op.opStr == "containsSimilar" && op.value != null && !string.IsNullOrEmpty(op.value.ToString()))
                {
                    // Substring test ignoring case: value "ana" keeps a document whose field is
                    // "Banana".
                    result = result.Where(x => x[op.fieldPath.ToString()].ToString().IndexOf(op.value.ToString(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                }
                appliedCount++;
            }
            // Apply limit if it exists
            foreach (var op in QueryOperations.Where(x => x.key == "limit"))
            {
                // Example: 5 documents with limit 2 keep the first 2; with limit 5 or more the
                // list is left as is. Several limit operations apply one after another.
                if (result.Count > op.limit)
                {
                    result = result.Take(op.limit).ToList();
                }
                appliedCount++;
            }

            if (appliedCount < QueryOperations.Count)
            {
                throw new NotImplementedException("Some operations are not implemented.");
            }
            return result;

        }

        /// <summary>
        /// Uses the copy constructor and appends, which has the same effect as the
        /// collection-expression builders.
        /// </summary>
        public IQuery StartAt(string value)
        {
            var query = new Query(this);
            QueryOperation operation = new QueryOperation
            {
                key = "startAt",
                value = value,
            };
            query.QueryOperations.Add(operation);
            return query;
        }

        /// <summary>
        /// No loop in ApplyQueryOperations handles endAt, so its final count check throws when this
        /// operation is present.
        /// </summary>
        public IQuery EndAt(string value)
        {
            var query = new Query(this);
            QueryOperation operation = new QueryOperation
            {
                key = "endAt",
                value = value,
            };
            query.QueryOperations.Add(operation);
            return query;
        }

        /// <summary>
        /// Recorded under its own kind and evaluated in memory with the same case-insensitive
        /// string match as where "==", but before any where operations.
        /// </summary>
        public IQuery WhereEqualTo(string fieldPath, object value)
        {
            var query = new Query(this);
            QueryOperation operation = new QueryOperation
            {
                key = "whereEqualTo",
                fieldPath = fieldPath,
                value = value,
            };
            query.QueryOperations.Add(operation);
            return query;
        }

        public IQuery OrderBy(object fieldPath, string direction)
        {
            // FieldPath.DocumentId becomes the field name "id" and any other FieldPath throws;
            // other objects are stored through ToString.
            if (fieldPath is FieldPath)
            {
                if (fieldPath == FieldPath.DocumentId)
                {
                    fieldPath = "id";
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            var query = new Query(this);
            QueryOperation operation = new QueryOperation
            {
                key = "orderBy",
                fieldPath = fieldPath.ToString(),
                directionStr = direction
            };
            query.QueryOperations.Add(operation);
            return query;
        }

        /// <summary>
        /// Wraps the list the connection returns; a null list gives an empty snapshot.
        /// </summary>
        public async Task<IQuerySnapshot> GetSnapshotAsync()
        {
            return new QuerySnapshot(await _webApiConnection.GetQuerySnapshotAsync(Path, QueryOperations));
        }

        public long GetCount()
        {
            throw new NotImplementedException();
        }

        public IChangeListener Listen(Func<object, object> p)
        {
            throw new NotImplementedException();
        }

        public IChangeListener Listen(Func<IQuerySnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the listener right after registering it; the initial load and the buffered
        /// replay happen later, in task continuations.
        /// </summary>
        public IChangeListener Listen(Action<IQuerySnapshot> callback, CancellationToken cancellationToken = default)
        {
            // Operation types: 0 and 2 put the full document in place of any held one with the same
            // "_id", 1 merges and removes fields on the document with the same "_id", 3 removes it.
            // Updates and deletes for ids not held locally are ignored.
            Action<ChangeSnapshot> handleChange = (change) =>
            {
                switch (change.operationType)
                {
                    case 0:
                        // Removing before adding keeps one entry per "_id"; the new document goes
                        // to the end of the held list, which decides its position when no orderBy
                        // is present.
                        this._documentData.RemoveAll(x => x["_id"].ToString() == change.fullDocument["_id"].ToString());
                        this._documentData.Add(change.fullDocument);
                        var data0 = this.ApplyQueryOperations();
                        if (this._previousFinalDocumentData == null || !this._previousFinalDocumentData.SequenceEqual(data0))
                        {
                            this._previousFinalDocumentData = new List<object>(data0);
                            callback(new QuerySnapshot(data0));
                        }
                        break;
                    case 1: // Update
                        // Ids are compared by string form, so 7 and "7" match.
                        var index = this._documentData.FindIndex(x => x["_id"].ToString() == change.documentKey["_id"].ToString());
                        if (index >= 0)
                        {
                            // Both calls change the held dictionary in place; the callback fires
                            // even if the filtered result is unchanged.
                            this._documentData[index].MergeUpdatedFields(change.updateDescription.UpdatedFields);
                            this._documentData[index].RemoveFields(change.updateDescription.RemovedFields);
                            // Apply query operations before triggering callback
                            var data1 = this.ApplyQueryOperations();
                            this._previousFinalDocumentData = new List<object>(data1);
                            callback(new QuerySnapshot(data1));
                            return;
                        }
                        break;
                    case 2: // Replace
                        this._documentData.RemoveAll(x => x["_id"].ToString() == change.fullDocument["_id"].ToString());
                        this._documentData.Add(change.fullDocument);
                        var data2 = this.ApplyQueryOperations();
                        this._previousFinalDocumentData = new List<object>(data2);
                        callback(new QuerySnapshot(data2));
                        break;
                    case 3: // Delete
                        var index2 = this._documentData.FindIndex(x => x["_id"].ToString() == change.documentKey["_id"].ToString());
                        if (index2 >= 0)
                        {
                            this._documentData.RemoveAt(index2);
                            var data3 = this.ApplyQueryOperations();
                            this._previousFinalDocumentData = new List<object>(data3);
                            callback(new QuerySnapshot(data3));
                        }
                        break;
                    default:
                        // An unknown operation type throws from inside the change callback or the
                        // replay loop.
                        throw new NotImplementedException("Change operation not implemented: " + change.operationType);
                }
            };
            // Set when a null change arrives, so the timer does not send a second start signal.
            bool started = false;
            // Stays 0 until the load ends, the buffer overflows or the timer runs; compared with 2
            // below.
            var countStart = 0;
            // Every change for this listener passes through this callback; a null change is the
            // start signal.
            ChangeListener changeListener = new ChangeListener(this.Path, null, this.QueryOperations, _webApiConnection, change =>
                {
                    if (change == null)
                    {
                        started = true;
                        // Started without being awaited; the continuation runs once the snapshot
                        // request finishes or fails.
                        this._webApiConnection.GetQuerySnapshotAsync(Path, QueryOperations)
                            .ContinueWith((task) =>
                            {
                                // The loaded result replaces the local documents outright; a failed
                                // load is logged and keeps them. Buffered changes are then replayed
                                // (an insert of a held "_id" replaces it) and buffering ends. The
                                // lock keeps hub changes out until then.
                                lock (this._previousChanges)
                                {
                                    if (task.IsFaulted)
                                        SelrivoDebugger.Instance.LogError("Falha na carga inicial da consulta " + Path, task.Exception);
                                    else
                                    {
                                        // Takes the connection's list as the local state without
                                        // copying it.
                                        this._documentData = task.Result;
                                        this._previousFinalDocumentData = new List<object>(this._documentData);
                                        callback(new QuerySnapshot(this._documentData));
                                    }
                                    foreach (var localChange in this._previousChanges)
                                    {
                                        handleChange(localChange);
                                    }
                                    this._previousChanges.Clear();
                                    // Set inside the lock, so the next change goes to handleChange
                                    // instead of the buffer.
                                    countStart = 10;
                                }
                            });
                        return;
                    }
                    lock (this._previousChanges)
                    {
                        // Until the load ends (countStart below 2) changes are only buffered. Buffering
                        // also stops once the buffer passes 1000 entries or after the one-second timer
                        // sees the load started. After that, changes are applied and the buffer is
                        // cleared on the next change.
                        if (countStart < 2)
                        {
                            this._previousChanges.Add(change);
                            if (this._previousChanges.Count > 1000)
                            {
                                // Past 1000 buffered changes, later ones are applied directly even
                                // if the load has not finished.
                                countStart = 11;
                                return;
                            }
                        }
                        else
                        {
                            handleChange(change);
                            if (this._previousChanges.Count > 0)
                                this._previousChanges.Clear();
                        }
                    }
                });

            // Registered before the start signal, so changes that arrive during the initial load
            // reach the buffer.
            this._webApiConnection.AddListener(changeListener);

            // After one second, sends the start signal through Fire(null) if none came yet;
            // otherwise ends buffering whether or not the load has finished.
            _ = Task.Delay(1000).ContinueWith((_) =>
            {
                if (!started)
                {
                    changeListener.Fire(null);
                    return;
                }
                else
                {
                    countStart = 10;
                    return;
                }

            });
            return changeListener;
        }

        public IQuery Take(int length)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// One record per builder call; key chooses the kind and decides which other properties are
    /// read: fieldPath and opStr for where, directionStr for orderBy, limit for limit, and value
    /// for where, startAt, endAt, whereEqualTo and skip.
    /// </summary>
    public class QueryOperation
    {
        public string key { get; set; }
        public object value { get; set; }
        public string fieldPath { get; set; }
        public string directionStr { get; set; }
        /// <summary>
        /// The setter is internal, so only this assembly can set it.
        /// </summary>
        public int limit { get; internal set; }
        public string opStr { get; set; }
    }

    /// <summary>
    /// Groups a path, a payload and an operation list into one object; nothing in this file creates
    /// it.
    /// </summary>
    public class MongoBody
    {
        public string Path { get; set; }
        public object Data { get; set; }
        public List<QueryOperation> QueryOperations { get; set; }
    }
}
