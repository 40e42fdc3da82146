/*
 * Firestore-mapped draw record holding a date as a long, an id and a list of ranges, with a helper
 * that makes epoch-millisecond timestamps.
 */
using System;
using System.Collections.Generic;
using Google.Cloud.Firestore;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class LotteryDrawn
    {
        public LotteryDrawn()
        {
            // Created here because the property has no setter, so callers add to this list instead
            // of replacing it.
            DrawnRange = new List<LotteryDrawnRange>();
        }

        [FirestoreProperty]
        public long Date { get; set; }
        [FirestoreProperty]
        public int Id { get; set; }
        [FirestoreProperty]
        public List<LotteryDrawnRange> DrawnRange { get; }

        /// <summary>
        /// Converts dt to UTC and counts milliseconds since the Unix epoch. Adding 0.5 before the
        /// cast rounds to the nearest millisecond: 1234.6 ms becomes 1235.1 and truncates to 1235.
        /// A dt of Unspecified kind is treated as local time by ToUniversalTime.
        /// </summary>
        public static long GetJavascriptTimeStamp(DateTime dt)
        {
            DateTime ePoc = new DateTime(1970, 1, 1);
            return (long)((dt.ToUniversalTime() - ePoc).TotalMilliseconds + 0.5);
        }
    }
}
