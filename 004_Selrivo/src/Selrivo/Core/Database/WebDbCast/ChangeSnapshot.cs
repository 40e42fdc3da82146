/*
 * Describes one change-stream event for a document and adds two dictionary helpers that apply an
 * update event's changed and removed fields to a cached copy of that document. DocumentReference
 * reads these events and calls the helpers in that order.
 */
using Selrivo.Core.Commom;
using System;
using System.Collections.Generic;

namespace Selrivo.Core.Database.WebDbCast
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Overwrites or adds each updated key in place, so the target dictionary itself changes
        /// and nothing new is returned.
        /// </summary>
        public static void MergeUpdatedFields(this IDictionary<string, Object> target, IDictionary<string, object> updatedFields)
        {
            foreach (var kv in updatedFields)
            {
                target[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Keys that are not present are skipped, so removing an absent field is harmless.
        /// </summary>
        public static void RemoveFields(this IDictionary<string, Object> target, List<string> removedFields)
        {
            foreach (var kv in removedFields)
            {
                if (target.ContainsKey(kv))
                {
                    target.Remove(kv);
                }
            }
        }
    }

    public class ChangeStreamUpdateDescription
    {
        public IDictionary<string, object> UpdatedFields { get; set; }
        public List<string> RemovedFields { get; set; }
    }

    public class ChangeSnapshot
    {
        public Dictionary<string, object> fullDocument { get; set; }
        public int operationType { get; set; }
        public ChangeStreamUpdateDescription updateDescription { get; set; }// { updatedFields: {}, removedFields: []}
        public string collectionName { get; set; }
        public Dictionary<string, object> documentKey { get; set; }
        public long MessageId { get; set; }
    }
}
