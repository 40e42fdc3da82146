/*
 * Implements IDatabase on Firestore: each call fetches the client from SelrivoFirebase.Instance
 * and wraps results in the FirestoreCast adapters. Storage, Collection and Document return new
 * wrappers per call, while ListRootCollections blocks until the client's stream is read. The
 * remaining members throw NotImplementedException.
 */
using Google.Cloud.Firestore;
using Selrivo.Core.DatabaseInterfaces;
using System.Runtime.CompilerServices;
using FirestoreCast;
using Selrivo.Core.Commom;

namespace Selrivo.Core.Database {

    /// <summary>
    /// IDatabase back-end over the SelrivoFirebase singleton; that singleton must have initialised
    /// FirestoreDb before any call.
    /// </summary>
    internal class SelrivoFirestoreDb : IDatabase
    {
        public SelrivoFirestoreDb() {

        }
        /// <summary>
        /// Each read builds a new adapter around the shared StorageClient.
        /// </summary>
        public IStorage Storage  => new FirestoreCast.Storage(SelrivoFirebase.Instance.Storage);

        public ICollectionReference Collection(string path)
        {
            // The path must name a collection, an odd number of segments such as
            // "lottolocos/u1/lotteries".
            return new FirestoreCast.CollectionReference(SelrivoFirebase.Instance.FirestoreDb.Collection(path));
        }

        public IEnumerable<ICollectionReference> ListRootCollections()
        {
            var list = SelrivoFirebase.Instance.FirestoreDb.ListRootCollectionsAsync();
           List<FirestoreCast.CollectionReference> collections = new List<FirestoreCast.CollectionReference>();
             // Wait blocks the caller until every root collection has been streamed; failures
             // surface as an AggregateException.
             list.ForEachAsync(x => {
                collections.Add(new FirestoreCast.CollectionReference(x));
            }).Wait();
            return collections;
        }

        public IDocumentReference Document(string path)
        {
            // The path must name a document, an even number of segments such as the six that
            // FirebasePath.BuildBetPath produces.
            return new FirestoreCast.DocumentReference(SelrivoFirebase.Instance.FirestoreDb.Document(path));
        }

        public List<IDocumentSnapshot> ListRemovedDocuments(string collectionName)
        {
            throw new NotImplementedException();
        }

        public long MarkExpired(long nowTimestamp)
        {
            throw new NotImplementedException();
        }

        public void ClearRemoveds(List<string> collectionNames, string ownerId, bool removed, bool recursive = false)
        {
            throw new NotImplementedException();
        }

        public IChangeListener CreateListener(string path, string id, Action<IChangeSnapshot> callback, string? identifier = null, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        public List<string> ListRootCollectionNames()
        {
            throw new NotImplementedException();
        }

        public Task UpdateIndexes(Dictionary<string, string[]> keyValuePairs)
        {
            throw new NotImplementedException();
        }

        public char GetCollectionSeparator()
        {
            throw new NotImplementedException();
        }
    }
}
