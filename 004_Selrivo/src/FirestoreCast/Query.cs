/*
 * Wraps a Firestore query as IQuery. Each builder call returns a new Query over the client's
 * derived query, and because Firestore queries are immutable the receiver stays unchanged, so
 * calls can be chained. GetSnapshotAsync and the Action overload of Listen wrap client results in
 * QuerySnapshot. OrderBy translates the project's document-id markers into Firestore's own
 * document-id path.
 */
using Google.Cloud.Firestore;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Debugger.Enum;
using Selrivo.Core.DatabaseInterfaces;
using System.Text.Json;

namespace FirestoreCast {
    internal class Query : IQuery
    {
        private Google.Cloud.Firestore.Query query;

        public Query(Google.Cloud.Firestore.Query query){
            this.query = query;
        }

        public IQuery EndAt(string value)
        {
            // Firestore matches this single cursor value against the query's first ordering, so an
            // OrderBy is expected earlier in the chain.
            return new Query(query.EndAt(value));
        }

        public long GetCount()
        {
            throw new NotImplementedException();
        }

        public Task<int> GetCountAsync()
        {
            throw new NotImplementedException();
        }

        public async Task<IQuerySnapshot> GetSnapshotAsync()
        {
            var snapshot = await query.GetSnapshotAsync();
            return new QuerySnapshot(snapshot);
        }

        public IQuery Limit(int limit)
        {
            throw new NotImplementedException();
        }

        public IChangeListener Listen(Func<IQuerySnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        public IChangeListener Listen(Action<IQuerySnapshot> callback, CancellationToken cancellationToken = default)
        {
            // Each delivery is logged before the wrapped snapshot reaches the callback.
            return new ChangeListener(query.Listen((querySnapshot)   => {
                SelrivoDebugger.Instance.Log(25, "Chegou callback no listener de query");
                callback(new QuerySnapshot(querySnapshot));
            }), cancellationToken);
        }

        public IChangeListener Listen(Func<object, object> p)
        {
            throw new NotImplementedException();
        }

        public IQuery OrderBy(object fieldPath, string direction)
        {
            // The string "_id" is treated as the document id, so OrderBy("_id", "desc") takes the
            // FieldPath branch below and sorts by document id descending.
            if(fieldPath.ToString() == "_id") {
                fieldPath = Selrivo.Core.DatabaseInterfaces.FieldPath.DocumentId;
            }

            if(fieldPath is Selrivo.Core.DatabaseInterfaces.FieldPath) {
               var firestoreFieldPath = Google.Cloud.Firestore.FieldPath.DocumentId;
               // fieldPath is typed object, so == compares references and only the DocumentId
               // instance itself matches; any other FieldPath throws.
               if(fieldPath == Selrivo.Core.DatabaseInterfaces.FieldPath.DocumentId) {
                firestoreFieldPath = Google.Cloud.Firestore.FieldPath.DocumentId;
               }else{
               throw new NotImplementedException();
               }


                // Direction is compared exactly, so only "desc" sorts descending; "DESC", "asc" or
                // null all sort ascending.
                if(direction == "desc") {
                    return new Query(query.OrderByDescending(firestoreFieldPath));
                } else {
                    return new Query(query.OrderBy(firestoreFieldPath));
                
                }
            }

            if(direction == "desc") {
                // Plain field names arrive here as strings, e.g. OrderBy("score", "asc") orders by
                // the score field ascending.
                return new Query(query.OrderByDescending(fieldPath as string));
            } else {
                return new Query(query.OrderBy(fieldPath as string));
            }
        }

        public IQuery OrderBy(string fieldPath)
        {
            throw new NotImplementedException();
        }

        public IQuery Skip(int index)
        {
            throw new NotImplementedException();
        }

        public IQuery StartAt(string value)
        {
            return new Query(query.StartAt(value));
        }

        public IQuery Take(int length)
        {
            throw new NotImplementedException();
        }

        public IQuery Where(string fieldPath, string opStr, object value)
        {
            throw new NotImplementedException();
        }

        public IQuery WhereEqualTo(string fieldPath, object value)
        {
            return new Query(query.WhereEqualTo(fieldPath, value));
        }
    }
}
