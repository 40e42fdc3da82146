/*
 * Contract for a MongoDB change-stream subscriber: Match decides whether a change document
 * concerns it, and Fire handles that change asynchronously.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.MongoCast
{
    public interface IMongoChangeListener
    {
        string Identifier { get; }
        string Path { get; }
        bool Match(ChangeStreamDocument<BsonDocument> change);
        Task Fire(ChangeStreamDocument<BsonDocument> change);
    }
}
