/*
 * Copies a collection tree from the database that DatabaseManager returns for mongo-selrivo into a
 * separate debug database. CopyCollectionAsync snapshots a collection, writes each document to the
 * same path in the target, then recurses into each subcollection of that document. ChangeSnapshot
 * is an unrelated holder for change-stream event data.
 */
using System;
using Google.Cloud.Firestore;
using Selrivo.Core.Commom;
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Selrivo.Core.Database.MongoCast;

public class CopyDatabase
{
	public CopyDatabase()
	{
	}

	public async Task CopyDatabaseAsync()
	{
       CopyCollectionAsync("config-lotteries").Wait();
	}


	async Task CopyCollectionAsync(string collectionPath)
	{
      
         IDatabase? source = SingletonPattern<DatabaseManager>.Instance.Get("mongo-selrivo");
        var target = new SelrivoMongoDb(SelrivoMongo.Instance.MongoClient.GetDatabase("lottoloc_debug"));

        var collection = await source.Collection(collectionPath).GetSnapshotAsync();
		var collectionTarget = target.Collection(collectionPath);


         
        foreach (var doc in collection.Documents)
        {
               var data = doc.ToDictionary();
            Console.WriteLine(doc.Id);
            try
			{
                // A failed write is printed and skipped, so the copy goes on and that document's
                // subcollections are still visited.
                await collectionTarget.Document(doc.Id).SetAsync(data);
            }
            catch (Exception err)
            {

                Console.WriteLine(err.ToString());
            }
            var collections = source.Collection(collectionPath).Document(doc.Id).ListCollections();
            foreach (var collectionRef in collections)
            {
                Console.WriteLine(collectionRef.Path);
               // Passing the subcollection's full path keeps nested collections at matching paths
               // in the target.
               CopyCollectionAsync(collectionRef.Path).Wait();
            }
        }
    }
}


public class ChangeSnapshot : IChangeSnapshot
{
	public BsonDocument fullDocument { get; set; }
	public int operationType { get; set; }
	public ChangeStreamUpdateDescription updateDescription { get; set; }
	
	public string collectionName { get; set; }
    public BsonDocument documentKey { get; set; }
    public long messageId { get; set; }
}
