/*
 * Adapts a Firestore document reference to IDocumentReference and turns each client result into
 * the project's wrappers: DocumentSnapshot for reads, WriteResult for writes and deletes,
 * CollectionReference for subcollections and ChangeListener for listeners. Asynchronous members
 * await the client and wrap its result, while ListCollections blocks until the client's stream is
 * read. Both Listen overloads register a client listener whose handler wraps each snapshot before
 * it invokes the caller's callback.
 */
using Google.Api.Gax;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;

namespace FirestoreCast {
    internal class DocumentReference : IDocumentReference
    {
        /// <summary>
        /// The client reference that every member delegates to; only the constructor sets it.
        /// </summary>
        private Google.Cloud.Firestore.DocumentReference  documentReference;

        public DocumentReference(Google.Cloud.Firestore.DocumentReference documentReference){
            this.documentReference = documentReference;
        }

        public bool Exists => throw new NotImplementedException();

        public ICollectionReference Collection(string path)
        {
            // The path is relative to this document, so "orders" here names this document's orders
            // subcollection.
            return new CollectionReference(documentReference.Collection(path));
        }

        public async Task<IWriteResult> DeleteAsync()
        {
            // Awaits the client delete and wraps its result; no precondition is passed to the
            // client.
            return  new WriteResult(await documentReference.DeleteAsync());
        }

        public async Task<IDocumentSnapshot> GetSnapshotAsync()
        {
            var snapshot = await documentReference.GetSnapshotAsync();
            // A missing document still yields a snapshot, with Exists false, so callers check
            // Exists rather than null.
            return new DocumentSnapshot(snapshot);
        }

        public Task<IDocumentSnapshot> GetSnapshotSpecificFieldsAsync(string[] fields)
        {
            throw new NotImplementedException();
        }

        public T GetValue<T>(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Wait blocks the calling thread until the whole stream has been read, and a failure
        /// surfaces as an AggregateException; collections are added in the order the client yields
        /// them.
        /// </summary>
        public IEnumerable<ICollectionReference> ListCollections()
        {
            var list = documentReference.ListCollectionsAsync();
            List<CollectionReference> collections = new List<CollectionReference>();
            list.ForEachAsync(x => {
                collections.Add(new CollectionReference(x));
            }).Wait();
            return collections;
        }

        /// <summary>
        /// The token is passed to the callback and cancelling it stops the listener.
        /// </summary>
        public IChangeListener Listen(Func<IDocumentSnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default)
        {
            // Each change is logged with the document path before the callback runs. The lambda
            // runs as async void, so a callback failure is logged here instead of escaping.
            return new ChangeListener(documentReference.Listen( async (documentSnapshot)=>{
                SelrivoDebugger.Instance.Log($"Teve modificação no documento {documentReference.Path}");
                try {
                    await callback(new DocumentSnapshot(documentSnapshot), cancellationToken);
                } catch(Exception ex){
                    SelrivoDebugger.Instance.LogError($"Falha no listener de {documentReference.Path}", ex);
                }
            }), cancellationToken);
        }

        /// <summary>
        /// Unlike the asynchronous overload, this handler neither logs the change nor catches
        /// exceptions thrown by the callback.
        /// </summary>
        public IChangeListener Listen(Action<IDocumentSnapshot> callback, CancellationToken cancellationToken = default)
        {
            return new ChangeListener(documentReference.Listen( (documentSnapshot) => {
                callback(new DocumentSnapshot(documentSnapshot));
            }), cancellationToken);
        }

        /// <summary>
        /// A merge is refused, not turned into an overwrite; the token is not forwarded. Any
        /// exception from the write yields null instead of propagating, so callers must check for null.
        /// </summary>
        public async Task<IWriteResult?> SetAsync(object documentData, SetOptions? options =null, CancellationToken cancellationToken = default)
        {
            if (options?.Merge == true)
                throw new NotImplementedException("SetOptions not implemented.");
            try {
                // Only the data reaches the client call, so without a merge the write replaces all
                // of the document's fields.
                return new WriteResult(await documentReference.SetAsync(documentData));
            }  catch(Exception){
            }
            return null;
        }

        public Task<IWriteResult> SetFieldsAsync(object documentData, SetOptions? options = null, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        public Task<IWriteResult> UnsetFieldsAsync(object documentData, SetOptions? options = null, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        
    }
}
