/*
 * Watches a MongoDB collection's change stream for one path/id pair and turns each change into a
 * ChangeSnapshot for the supplied callback. The constructor resolves the collection and document
 * key, then starts the watch loop in the background. The loop reopens the stream after failures
 * until StopAsync cancels the base class's cancellation source.
 */
#pragma warning disable CS8618, CS0162

using System.Text.RegularExpressions;
using Selrivo.Core.Commom.Logging;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;
using ChangeStreamOptions=MongoDB.Driver.ChangeStreamOptions;

namespace Selrivo.Core.Database.MongoCast
{
	internal partial class ChangeWatcherOld : MongoWatcherBase
	{
		public ChangeWatcherOld(string identifier, string path, string id, IMongoDatabase db, Action<IChangeSnapshot> callback, CancellationToken cancellationToken)
			: base(identifier)
		{
			_path = path;
			_id = id;
			_mongoDatabase = db;
			this.callback = callback;
			this.cancellationToken = cancellationToken;

			// Must be computed before StartAsync is queued, because the loop reads it straight
			// away.
			_mongoRegister = MongoUtil.ConvertPathToMongoRegister(_path, _id);
			Task.Run(StartAsync);
		}

		private async Task StartAsync()
		{
			var collectoion = _mongoDatabase
				.GetCollection<BsonDocument>(_mongoRegister.CollectionName);

			FilterDefinition<ChangeStreamDocument<BsonDocument>> filter = new BsonDocument();

			var builder = Builders<ChangeStreamDocument<BsonDocument>>.Filter;
			// When PathId equals DocId, this matches each document whose _id begins with the
			// escaped PathId plus '#', so "users" matches "users#42"; otherwise it matches only
			// the _id equal to DocId.
			var pipeline = _mongoRegister.PathId == _mongoRegister.DocId
				? new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>()
					.Match(builder.Regex("documentKey._id", new BsonRegularExpression($"^{Regex.Escape(_mongoRegister.PathId)}#")))
				: new EmptyPipelineDefinition<ChangeStreamDocument<BsonDocument>>()
						.Match(builder.Eq("documentKey._id", _mongoRegister.DocId));

			// Any failure, including a dropped stream, is logged and reopens the watch after a
			// pause; only cancellation ends the loop.
			do//満了するまで、これでリトライ
			{
				try
				{
					using (var cursor = collectoion.Watch<ChangeStreamDocument<BsonDocument>>(pipeline, options: null, _cts.Token))
					{
						// Blocks while waiting for changes; cancelling _cts throws out of this
						// enumeration into the catch.
						foreach (var change in cursor.ToEnumerable(_cts.Token))
						{
							Fire(change);
						}
					}
				}
				catch (Exception)
				{
					if (!_cts.IsCancellationRequested)
						SelrivoDebugger.Instance.Log(100, "Reconectando lister no banco " + Path);
				}
				if (_cts.IsCancellationRequested)
				{
					break;//満了後、終わる
				}
				Thread.Sleep(500);
			} while (true);
		}

		public override async Task Fire(ChangeStreamDocument<BsonDocument> change)
		{
			var snapshot = new ChangeSnapshot
			{
				fullDocument = change.FullDocument,
				operationType = (int)change.OperationType,
				updateDescription = change.UpdateDescription,
				collectionName = change.CollectionNamespace.CollectionName,
				documentKey = change.DocumentKey
			};
		
			// Runs synchronously on the watch loop, so a slow callback delays handling of the next
			// change.
			callback(snapshot);
		}
	}
}
