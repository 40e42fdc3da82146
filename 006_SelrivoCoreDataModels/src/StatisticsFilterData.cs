/*
 * Filter statistics result shaped like the delay result, with an extra persisted Data string and
 * no UpdatedAt. Only Progress, Data and Items carry FirestoreProperty. Paging fields and the
 * Newtonsoft-omitted null ExpirationDate and MachineId stay outside the Firestore mapping.
 */
using System;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace Selrivo.Core.DataModels
{
    [FirestoreData]
    public class StatisticsFilterData
    {
        [FirestoreProperty]
        public float Progress { get; set; }
        [FirestoreProperty]
        public string Data { get; set; }
        [FirestoreProperty]
        public StatisticsFilterDataItem[] Items { get; set; }
        public int Pages { get; set; }
        public int Page { get; set; }
        public int RegisterIndex { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? ExpirationDate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MachineId { get; set; }
    }

    [FirestoreData]
    public class StatisticsFilterDataItem
    {
        [FirestoreProperty]
        public string Key { get; set; }
        /// <summary>
        /// An int here, unlike the string Contest in StatisticsDelayDataItem.
        /// </summary>
        [FirestoreProperty]
        public int Contest { get; set; }
    }
}
