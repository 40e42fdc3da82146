/*
 * A settable record of one change event, holding document data and the update description from the
 * MongoDB driver, plus a collection name and an integer operation type.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.DatabaseInterfaces
{
    public interface IChangeSnapshot
    {
        BsonDocument fullDocument { get; set; }

        int operationType { get; set; }

        ChangeStreamUpdateDescription updateDescription { get; set; }

        string collectionName { get; set; }

        BsonDocument documentKey { get; set; }
    }
}
