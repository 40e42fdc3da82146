/*
 * One drawn range of a lottery draw, holding its numbers, jockers, prize lists and an index.
 * ExtractList turns a raw Firestore array of maps into typed ranges. It serializes each map to
 * JSON and reads it back, so that Newtonsoft matches the keys to these properties.
 */
using System;
using System.Collections.Generic;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class LotteryDrawnRange
    {
        public LotteryDrawnRange()
        {
            // Defaults to 1, the same value ExtractList puts in place of a stored 0.
            Index = 1;
            Distribution = new List<LotteryDistribution>();
            Acumulate = new List<LotteryAcumulate>();
            JockersDistribution = new List<LotteryDistribution>();
            GameResults = new List<GameResult>();
        }

        [FirestoreProperty]
        public string Numbers { get; set; }
        [FirestoreProperty]
        public double AccumulatedMoney { get; set; }
        [FirestoreProperty]
        public string Jockers { get; set; }
        [FirestoreProperty]
        public string JockersText { get; set; }
        [FirestoreProperty]
        public List<LotteryDistribution> Distribution { get; }
        [FirestoreProperty]
        public List<LotteryDistribution> JockersDistribution { get; }
        /// <summary>
        /// Has no FirestoreProperty, so Firestore attribute mapping skips it; only JSON can fill
        /// it.
        /// </summary>
        public List<GameResult> GameResults { get; }
        [FirestoreProperty]
        public List<LotteryAcumulate> Acumulate { get; }
        [FirestoreProperty]
        public int Index { get; set; }

        /// <summary>
        /// Returns an empty list when obj is not an object[]. Each element must be a
        /// Dictionary&lt;string, object&gt;, or the cast throws. Newtonsoft adds items into the
        /// getter-only lists that the constructor created.
        /// </summary>
        public static List<LotteryDrawnRange> ExtractList(object obj)
        {
            var l = new List<LotteryDrawnRange>();

            if (obj is object[] list)
            {
                foreach (var o in list)
                {
                    var range =
                        JsonConvert.DeserializeObject<LotteryDrawnRange>(JsonConvert.SerializeObject((Dictionary<string, object>)o, Formatting.Indented));

                    // A stored Index of 0 overrides the constructor default, so it is set back to
                    // 1 here.
                    if (range.Index == 0)
                    {
                        range.Index = 1;
                    }

                    l.Add(range);
                }
            }

            return l;
        }
    }
}
