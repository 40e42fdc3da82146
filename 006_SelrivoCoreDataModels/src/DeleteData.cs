/*
 * Firestore-mapped record of an integer start and end plus an array of boolean options.
 */
using Google.Cloud.Firestore;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class DeleteData
    {
        [FirestoreProperty]
        public int start { get; set; }
        [FirestoreProperty]
        public int end { get; set; }
        [FirestoreProperty]
        public bool[] options { get; set; }
    }
}
