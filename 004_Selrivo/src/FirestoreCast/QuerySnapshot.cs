/*
 * Exposes a Firestore query snapshot as IQuerySnapshot and wraps each client document in a
 * DocumentSnapshot.
 */
using Google.Cloud.Firestore;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;

namespace FirestoreCast {
    internal class QuerySnapshot : IQuerySnapshot
    {
        private Google.Cloud.Firestore.QuerySnapshot querySnapShot;

        public QuerySnapshot(Google.Cloud.Firestore.QuerySnapshot querySnapShot) {
            this.querySnapShot = querySnapShot;
        }

        public int Count {
            get {
                return querySnapShot.Count;
            }
        }

        /// <summary>
        /// Builds a new list of wrappers on every read, so hold the result rather than reading it
        /// in a loop.
        /// </summary>
        public IReadOnlyList<IDocumentSnapshot> Documents => querySnapShot.Documents.Select(x => new DocumentSnapshot(x)).ToList();

        public IEnumerator<IDocumentSnapshot> GetEnumerator()
        {
            // Wrappers are created lazily as the enumerator advances.
            return querySnapShot.Select(x => new DocumentSnapshot(x)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return querySnapShot.Select(x => new DocumentSnapshot(x)).GetEnumerator();
        }
    }
}
