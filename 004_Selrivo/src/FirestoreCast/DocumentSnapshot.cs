/*
 * Presents a Firestore document snapshot as IDocumentSnapshot: Id, Exists and GetValue pass
 * straight through, and RawData and ToDictionary both return the snapshot's field dictionary.
 */
using Google.Cloud.Firestore;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;

namespace FirestoreCast {

    internal class DocumentSnapshot : IDocumentSnapshot
    {
        private Google.Cloud.Firestore.DocumentSnapshot _documetSnapshot;

       

        public DocumentSnapshot(Google.Cloud.Firestore.DocumentSnapshot documetSnapshot) {
            this._documetSnapshot = documetSnapshot;
        }

        public string Id {
            get {
                return _documetSnapshot.Id;
            }
        }

        public bool Exists {
            get {
                return _documetSnapshot.Exists;
            }
        }

        public object? RawData {
            get {
                // Same content as ToDictionary, typed as object for callers that only need the raw
                // field map.
                return _documetSnapshot.ToDictionary();
            }
        }

        public bool Contains(string key)
        {
            throw new NotImplementedException();
        }

        public T GetValue<T>(string key)
        {
            // The conversion of the stored field to T follows the Firestore client's own rules.
            return _documetSnapshot.GetValue<T>(key);
        }

        public IDictionary<string, object?> ToDictionary()
        {
            return _documetSnapshot.ToDictionary();
        }
    }
}
