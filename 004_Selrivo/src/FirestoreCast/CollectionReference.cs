/*
 * Wraps a Firestore collection reference behind ICollectionReference, passing the same reference
 * to the Query base so filtering and ordering work on the whole collection. Id comes straight from
 * the wrapped collection, Document wraps a child reference in the project's DocumentReference, and
 * Path strips the database prefix from the full resource name.
 */
using Google.Api.Gax;
using Google.Cloud.Firestore;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;

namespace FirestoreCast {
    internal class CollectionReference : Query, ICollectionReference
    {

        Google.Cloud.Firestore.CollectionReference _collectionReference; 
        public CollectionReference(Google.Cloud.Firestore.CollectionReference collectionReference):base(collectionReference)
        {
            this._collectionReference = collectionReference;
        }
     
        public string Id {
            get {
                return _collectionReference.Id;
            }
        }

        public string Path => GetRelativeCollectionPath();

        public Task AddAsync(Dictionary<string, object> dic)
        {
            throw new NotImplementedException();
        }

        public Task<IWriteResult> DeleteAsync()
        {
            throw new NotImplementedException();
        }

        public IDocumentReference Document(string id)
        {
            return new DocumentReference(_collectionReference.Document(id));
        }

        private string GetRelativeCollectionPath()
        {
            // For "projects/p/databases/(default)/documents/users/u1/orders" the substring starts
            // one character past the separator, skipping its slash, and gives "users/u1/orders".
            string documentsSeparator = "databases/(default)/documents";
            var indexOfLastSeparator = _collectionReference.Path.IndexOf(documentsSeparator);
            return _collectionReference.Path.Substring(indexOfLastSeparator + documentsSeparator.Length + 1);
        }
    }
}
