/*
 * Firestore-mapped summary with min and max as strings and an array of id strings.
 */
using Google.Cloud.Firestore;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class LotteryDrawnSummary
    {
        [FirestoreProperty]
         public string Min { get; set; }
        [FirestoreProperty]
        public string Max { get; set; }
        [FirestoreProperty]
        public string[] Ids { get; set; }
    }
}
