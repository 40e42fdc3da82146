/*
 * Holds a Firestore write result behind IWriteResult; none of its data is exposed.
 */
using Selrivo.Core.DatabaseInterfaces;

namespace FirestoreCast {
    internal class WriteResult : IWriteResult
    {
        private Google.Cloud.Firestore.WriteResult result;

        public WriteResult(Google.Cloud.Firestore.WriteResult result){
            this.result = result;
        }
    }
}
