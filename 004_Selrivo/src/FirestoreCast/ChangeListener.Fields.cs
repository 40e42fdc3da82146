/*
 * Holds the Firestore change listener, which is set only at construction.
 */
using Google.Cloud.Firestore;

namespace FirestoreCast
{
    internal partial class ChangeListener
    {
        private readonly FirestoreChangeListener firestoreChangeListener;
    }
}
