/*
 * Delay statistics result: Firestore stores only Progress and Items. Paging, register index,
 * timestamps and machine id are plain properties without FirestoreProperty. Newtonsoft leaves
 * ExpirationDate and MachineId out of the JSON when they are null.
 */
using System;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class StatisticsDelayData
    {
        [FirestoreProperty]
        public float Progress { get; set; }
        [FirestoreProperty]
        public StatisticsDelayDataItem[] Items { get; set; }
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
    public class StatisticsDelayDataItem
    {
        [FirestoreProperty]
        public string Key { get; set; }
        /// <summary>
        /// A string here, whereas StatisticsFilterDataItem.Contest is an int.
        /// </summary>
        [FirestoreProperty]
        public string Contest { get; set; }
    }
}
