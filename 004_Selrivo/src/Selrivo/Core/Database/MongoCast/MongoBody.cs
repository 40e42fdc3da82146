/*
 * Groups a path, an arbitrary data object and a list of query operations in one settable object.
 */
using System.Collections.Generic;

namespace Selrivo.Core.Database.MongoCast
{
    public class MongoBody
    {
        public string Path { get; set; }
        public object Data { get; set; }
        public List<QueryOperation> QueryOperations { get; set; }
    }

}
