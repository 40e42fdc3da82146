/*
 * State shared by the MongoDB watchers: database, collection, find query, callback and
 * cancellation; each subclass implements Fire for every change-stream document.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.Database.MongoCast
{
	public abstract partial class MongoWatcherBase
	{
		protected static long _count;
		protected readonly CancellationTokenSource _cts;
		protected readonly string _identifier;
		protected string _path;
		protected string _id;
		protected IMongoDatabase _mongoDatabase;
		protected MongoRegister _mongoRegister;
		protected IMongoCollection<BsonDocument> _collection;
		protected IFindFluent<BsonDocument, BsonDocument> _findFluent;
		protected dynamic callback;
		protected CancellationToken cancellationToken;

		public Task ListenerTask => Task.CompletedTask;

		public abstract Task Fire(ChangeStreamDocument<BsonDocument> change);

		/// <summary>
		/// A null or empty identifier becomes "server#" plus the next value of the static _count,
		/// for example "server#1" and then "server#2".
		/// </summary>
		public static string ValidateIdentifier(string identifier) =>
			string.IsNullOrEmpty(identifier) ? "server#" + (++_count) : identifier;
	}
}
