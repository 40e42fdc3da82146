/*
 * Frequency statistics result pairing Firestore-persisted progress and key/count items with
 * paging, timestamp and machine fields. Those extra fields have no FirestoreProperty. Newtonsoft
 * drops ExpirationDate and MachineId from its JSON when null.
 */
using System;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class StatisticsFrequencyData
    {
        [FirestoreProperty]
        public float Progress { get; set; }
        [FirestoreProperty]
        public StatisticsFrequencyDataItem[] Items { get; set; }
        public int Pages { get; set; }
        public int Page { get; set; }
        public int RegisterIndex { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? ExpirationDate { get; set; }
        public long UpdatedAt { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MachineId { get; set; }
    }

    [FirestoreData]
    public class StatisticsFrequencyDataItem
    {
        [FirestoreProperty]
        public string Key { get; set; }
        /// <summary>
        /// Pairs each Key with an integer count.
        /// </summary>
        [FirestoreProperty]
        public int Count { get; set; }
    }
}
