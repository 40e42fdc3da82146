/*
 * Firestore-mapped records for prize distribution rows and accumulated totals, plus a plain
 * match-result record.
 */
using Google.Cloud.Firestore;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class LotteryDistribution
    {
        /// <summary>
        /// Mapped separately from Awards below; the two names differ only in case, so each is
        /// written under its own field name.
        /// </summary>
        [FirestoreProperty]
        public int awards { get; set; }
        [FirestoreProperty]
        public int Hits { get; set; }
        [FirestoreProperty]
        public int Awards { get; set; }
        [FirestoreProperty]
        public double Money { get; set; }
        [FirestoreProperty]
        public int Level { get; set; }
    }

    /// <summary>
    /// GameResult carries no FirestoreData attribute, unlike this class and LotteryDistribution.
    /// </summary>
    [FirestoreData]
    public class LotteryAcumulate
    {
        [FirestoreProperty]
        public int Hits { get; set; }
        [FirestoreProperty]
        public double Money { get; set; }
    }

    /// <summary>
    /// Dates here are stored as a long, like LotteryDrawn.Date, rather than as a DateTime.
    /// </summary>
    public class GameResult
    {
        public string Player1 { get; set; }
        public string Player2 { get; set; }
        public int Player1_goals { get; set; }
        public int Player2_goals { get; set; }
        public long Date { get; set; }
    }
}
