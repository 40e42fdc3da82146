/*
 * Request body holding a path, an arbitrary data payload and query operations.
 */
namespace Selrivo.Core.Commom.Models {
    public class MongoBodyModel {
        public string path { get; set; }
        public object data { get; set; }
        public QueryOperationModel[] queryOperations { get; set; }
    }
}
