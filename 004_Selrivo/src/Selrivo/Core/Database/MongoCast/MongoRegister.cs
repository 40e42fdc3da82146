/*
 * Turns a slash-separated path into the names and ids used to store it in MongoDB. Segments
 * alternate between collection names and document ids. The names are joined with '#' into one flat
 * collection name and the ids into an owner id, and a '*' id is recorded as a wildcard.
 * GetIdFromDocId takes the last id back out of such a joined id.
 */
using Selrivo.Core.Commom.Debugger;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrivo.Core.Database.MongoCast
{
    /// <summary>
    /// Pairs an id from the path with its slot among the id segments, wildcards included, so Index
    /// 2 is the third id slot.
    /// </summary>
    public class PathIdFilter
    {
        public PathIdFilter(int index, string value)
        {
            Index = index;
            Value = value;
        }
        public int Index { get; set; }
        public string Value { get; set; }

    }

    public class MongoRegister
    {
        public string CollectionName { get; internal set; }
        public List<MongoKey> PathIds { get; set; }
        public List<PathIdFilter> PathIdFilters { get; set; } = new List<PathIdFilter>();
        public bool HasWildcard { get; set; } = false;
        public string DocId { get; internal set; }
        public string PathId { get; internal set; }
    }

    public class MongoUtil
    {
        internal const string WildcardSegment = "*";

        internal static MongoRegister ConvertPathToMongoRegister(string path, string? id = null)
        {
            MongoRegister mongoRegister = new MongoRegister();

            List<string> values = path.Split("/").ToList().Where(x => !string.IsNullOrEmpty(x)).ToList();

            var colectionName = "";

            var mongoKeys = new List<MongoKey>();

            var filters = new List<PathIdFilter>();

            string key = string.Empty;
            string ownerId = string.Empty;
            int validPaths = 0;
            for (int i = 0; i < values.Count(); i++)
            {
                if ((i % 2) == 0)
                {
                    colectionName += ("#" + values[i]);
                    key = values[i];
                }
                else
                {
                    string value = values[i];
                    if (value == WildcardSegment)
                    {
                        mongoRegister.HasWildcard = true;

                    }
                    else
                    {
                        if (ownerId != string.Empty)
                        {
                            ownerId += ("#" + value);
                        }
                        else
                        {
                            ownerId = value;
                        }

                        mongoKeys.Add(new MongoKey(key, value));
                        filters.Add(new PathIdFilter(validPaths, value));

                    }
                    // Counted for wildcards too, so a filter's Index keeps the slot's place in the
                    // path rather than its place in the list.
                    validPaths += 1;
                }
            }

            mongoRegister.CollectionName = colectionName;
            mongoRegister.PathIds = mongoKeys;
            mongoRegister.PathIdFilters = filters;
            mongoRegister.PathId = ownerId;

            // PathId was set before this point, so the id goes only into DocId.
            if (id != null)
            {
                if (ownerId != string.Empty)
                {
                    ownerId += ("#" + id);
                }
                else
                {
                    ownerId = id;
                }

            }
            mongoRegister.DocId = ownerId;

            return mongoRegister;

        }

        /// <summary>
        /// Split yields at least one part, so the result is the text after the last '#', or the
        /// whole string when there is none: "1#2#x" gives "x".
        /// </summary>
        internal static string? GetIdFromDocId(string docId)
        {
            string[] split = docId.Split("#");
            if (split.Count() > 0)
            {
                return split.Last();
            }

            return "";
        }
    }
}
