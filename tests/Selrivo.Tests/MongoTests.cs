/*
 * Runs SelrivoMongoDb's document, query, listener, expiry, purge and copy operations against a
 * stub MongoDB server process. The shared Db is created lazily. The first test that reads it picks
 * a free port, starts the stub, and loads settings with that connection string and a random
 * database name. Only then is SelrivoMongoDb constructed, so the settings are in place first.
 * Tests share that database and use distinct path prefixes, so their documents and counts stay
 * apart. Listener tests poll with WaitFor and rewrite the watched document until the background
 * change stream reports it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Driver;
using Selrivo.Core.Database.MongoCast;
using Selrivo.Core.DatabaseInterfaces;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// O SelrivoMongoDb de verdade (MongoDB.Driver 2.30) contra stubs/MongoServer, iniciado numa porta
/// livre de 127.0.0.1 uma vez por execução, com um banco novo.
/// </summary>
public class MongoTests
{
    private static readonly Lazy<SelrivoMongoDb> Db = new(() =>
    {
        var port = FreePort();
        StartServer(port);
        TestSettings.Load(new Dictionary<string, string>
        {
            ["RenviTiaConfig:MongoDb:ConnectionString"] = $"mongodb://127.0.0.1:{port}",
            ["RenviTiaConfig:MongoDb:Database"] = "lottoloc_" + Guid.NewGuid().ToString("N")[..8],
        });
        return new SelrivoMongoDb();
    });

    /// <summary>
    /// Asks the OS for a free loopback port by binding port 0, then releases it so the stub can
    /// bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void StartServer(int port)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(WebApiStandIn.RepoRoot, "stubs", "MongoServer", "bin", "Debug", "net10.0", "MongoServer.dll"), "--port", port.ToString() },
            RedirectStandardOutput = true,
        })!;
        // Ends the stub when the test process exits. Errors are swallowed, for example when it has
        // already exited.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };
        // Blocks until the stub writes its first output line before returning.
        process.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Checks up to 50 times, 200 ms apart, about 10 s in all. retry runs on attempts 0, 5, 10 and
    /// so on, once a second, and the condition is asserted one last time at the end.
    /// </summary>
    private static void WaitFor(Func<bool> condition, Action retry = null)
    {
        for (var i = 0; i < 50 && !condition(); i++)
        {
            if (i % 5 == 0) retry?.Invoke();
            Thread.Sleep(200);
        }
        Assert.True(condition());
    }

    [Fact]
    public async Task DocumentsAreWrittenReadQueriedAndSoftDeleted()
    {
        var db = Db.Value;
        // Three lotteries under u1 and one under u2. Only the wildcard count below sees L9.
        foreach (var (id, num) in new[] { ("L1", 20), ("L2", 30), ("L3", 10) })
            await db.Document("lottolocos/u1/lotteries/" + id).SetAsync(new { name = "Loteria " + id, num });
        await db.Document("lottolocos/u2/lotteries/L9").SetAsync(new { num = 90 });

        var l1 = await db.Document("lottolocos/u1/lotteries/L1").GetSnapshotAsync();
        Assert.Equal(("L1", 20), (l1.Id, l1.GetValue<int>("num")));
        // A projection returns the requested field plus _id and nothing else.
        Assert.Equal(new[] { "_id", "num" }, (await db.Document("lottolocos/u1/lotteries/L1").GetSnapshotSpecificFieldsAsync(new[] { "num" })).ToDictionary().Keys.OrderBy(x => x));

        // num >= 15 keeps L1 (20) and L2 (30), and descending order gives L2 then L1.
        var query = db.Collection("lottolocos/u1/lotteries").Where("num", ">=", 15).OrderBy("num", "desc");
        Assert.Equal(new[] { "L2", "L1" }, (await query.GetSnapshotAsync()).Documents.Select(x => x.Id));
        // Skip(1) on the two matches leaves one.
        Assert.Equal(1, query.Skip(1).GetCount());
        Assert.Equal(new[] { "L3" }, (await db.Collection("lottolocos/u1/lotteries").OrderBy("num", "asc").Limit(1).GetSnapshotAsync()).Documents.Select(x => x.Id));
        // A * segment spans every owner: three documents under u1 plus L9 under u2.
        Assert.Equal(4, db.Collection("lottolocos/*/lotteries").GetCount());

        await db.Document("lottolocos/u1/lotteries/L2").SetFieldsAsync(new { num = 5 });
        // Removes the field named by the anonymous object's property, as the assertions below
        // check.
        await db.Document("lottolocos/u1/lotteries/L2").UnsetFieldsAsync(new { name = true });
        var l2 = (await db.Document("lottolocos/u1/lotteries/L2").GetSnapshotAsync()).ToDictionary();
        Assert.Equal(5, l2["num"]);
        Assert.False(l2.ContainsKey("name"));

        // The delete is soft: the document no longer exists or counts, but it stays listed under
        // the flattened collection name.
        await db.Document("lottolocos/u1/lotteries/L1").DeleteAsync();
        Assert.False(db.Document("lottolocos/u1/lotteries/L1").Exists);
        Assert.Equal(2, db.Collection("lottolocos/u1/lotteries").GetCount());
        Assert.Contains(db.ListRemovedDocuments("#lottolocos#lotteries"), x => x.Id == "L1");
        // Root collection names join the path's collection segments with # and drop the document
        // ids: lottolocos/u1/lotteries becomes #lottolocos#lotteries.
        Assert.Contains("#lottolocos#lotteries", db.ListRootCollectionNames());
    }

    [Fact]
    public async Task QueriesHonourStrictOperatorsBoundsWithoutDirectionAndLiteralSearch()
    {
        var db = Db.Value;
        // D's name holds parentheses, and the search below uses different letter case, so
        // containsSimilar must match the text literally.
        foreach (var (id, name, num) in new[] { ("A", "c", 1), ("B", "b", 2), ("C", "a", 3), ("D", "mega (sena)", 4) })
            await db.Document("queries/q1/items/" + id).SetAsync(new { name, num });
        var items = db.Collection("queries/q1/items");

        Assert.Equal(new[] { "A" }, (await items.Where("num", "<", 2).GetSnapshotAsync()).Documents.Select(x => x.Id));
        Assert.Equal(new[] { "D" }, (await items.Where("num", ">", 3).GetSnapshotAsync()).Documents.Select(x => x.Id));
        // != excludes only B, which leaves A, C and D.
        Assert.Equal(3, items.Where("num", "!=", 2).GetCount());
        // A null direction still sorts ascending by name (a, b, c, mega…). StartAt("b") includes
        // the bound, giving B, A, D.
        Assert.Equal(new[] { "B", "A", "D" }, (await items.OrderBy("name", null).StartAt("b").GetSnapshotAsync()).Documents.Select(x => x.Id));
        // EndAt("b") also includes the bound: C, B.
        Assert.Equal(new[] { "C", "B" }, (await items.OrderBy("name", null).EndAt("b").GetSnapshotAsync()).Documents.Select(x => x.Id));
        Assert.Equal(new[] { "D" }, (await items.Where("name", "containsSimilar", "Mega (Sena)").GetSnapshotAsync()).Documents.Select(x => x.Id));
    }

    [Fact]
    public async Task NullStringsDirectSubcollectionsAndWriteErrorsAreReported()
    {
        var db = Db.Value;
        await db.Document("owners/o1/pets/p1").SetAsync(new { name = (string)null });
        // A null string that was stored reads back as an empty string.
        Assert.Equal("", (await db.Document("owners/o1/pets/p1").GetSnapshotAsync()).GetValue<string>("name"));

        await db.Document("owners/o1/pets/p1/toys/t1").SetAsync(new { n = 1 });
        await db.Document("owners/o1/petsx/p1/bones/b1").SetAsync(new { n = 1 });
        // Only direct subcollections of this document are listed. The petsx branch shares the
        // prefix pets but is left out.
        Assert.Equal(new[] { "owners/o1/pets/p1/toys" }, db.Document("owners/o1/pets/p1").ListCollections().Select(x => x.Path));

        // A field named _removed is rejected on both full and partial writes, with
        // InvalidCastException.
        await Assert.ThrowsAsync<InvalidCastException>(() => db.Document("owners/o1/pets/p2").SetAsync(new { _removed = 1 }));
        await Assert.ThrowsAsync<InvalidCastException>(() => db.Document("owners/o1/pets/p1").SetFieldsAsync(new { _removed = 1 }));
    }

    [Fact]
    public async Task ListenerSeesAChangeAndTheSoftDelete()
    {
        var db = Db.Value;
        var doc = db.Document("methods/GreeAlg/waiting-tasks/10-5-4-3");
        await doc.SetAsync(new { status = 0 });
        var seen = new ConcurrentQueue<IDocumentSnapshot>();
        using var cts = new CancellationTokenSource();
        doc.Listen(x => seen.Enqueue(x), cts.Token);

        // O fluxo de alterações abre em segundo plano: grava de novo até o listener ver a alteração.
        var status = 0;
        // Each retry raises status (1, 2, …). The wait ends once any snapshot shows status above
        // zero.
        WaitFor(() => seen.Any(x => x.Exists && x.GetValue<int>("status") > 0), () => doc.SetFieldsAsync(new { status = ++status }).Wait());
        await doc.DeleteAsync();
        // After the soft delete, the listener must receive a snapshot whose Exists is false.
        WaitFor(() => seen.Any(x => !x.Exists));
        cts.Cancel();
    }

    [Fact]
    public async Task CancellingADocumentListenerStopsIt()
    {
        var db = Db.Value;
        var doc = db.Document("c43/u1/items/A");
        await doc.SetAsync(new { num = 0 });
        var cancelled = new ConcurrentQueue<IDocumentSnapshot>();
        var kept = new ConcurrentQueue<IDocumentSnapshot>();
        using var cts = new CancellationTokenSource();
        // Two listeners on one document, and only the first is bound to the token.
        doc.Listen(x => cancelled.Enqueue(x), cts.Token);
        doc.Listen(x => kept.Enqueue(x));
        var num = 0;
        WaitFor(() => cancelled.Any(), () => doc.SetFieldsAsync(new { num = ++num }).Wait());
        cts.Cancel();
        // Counted at cancel time. The later write must not add to this count, while the second
        // listener still receives num -1.
        var count = cancelled.Count;
        await doc.SetFieldsAsync(new { num = -1 });
        WaitFor(() => kept.Any(x => x.GetValue<int>("num") == -1));
        Assert.Equal(count, cancelled.Count);
    }

    [Fact]
    public async Task QueryListenersApplyTheirOperationsOrTheGivenFind()
    {
        var db = Db.Value;
        await db.Document("q12/u1/items/A").SetAsync(new { num = 1 });
        await db.Document("q12/u1/items/B").SetAsync(new { num = 20 });
        var seen = new ConcurrentQueue<IQuerySnapshot>();
        db.Collection("q12/u1/items").Where("num", ">=", 15).Listen(x => seen.Enqueue(x));
        // Single() needs exactly one snapshot, there right after Listen returns, holding only B
        // (20 >= 15).
        Assert.Equal(new[] { "B" }, seen.Single().Documents.Select(x => x.Id));

        var mongo = SelrivoMongo.Instance;
        // A raw driver Find on the flattened collection, selecting num < 15.
        var find = mongo.Db.GetCollection<BsonDocument>("#q12#items").Find(Builders<BsonDocument>.Filter.Lt("num", 15));
        var found = new ConcurrentQueue<IQuerySnapshot>();
        // With no operations, the listener must apply the given find. Every snapshot then holds
        // only A, whose num counts up from 2 across at most ten retries and so stays below 15.
        mongo.CreateListener(mongo.Db, "q12/u1/items", new List<QueryOperation>(), find, x => found.Enqueue(x));
        var num = 1;
        WaitFor(() => found.Any(), () => db.Document("q12/u1/items/A").SetFieldsAsync(new { num = ++num }).Wait());
        Assert.All(found, x => Assert.Equal(new[] { "A" }, x.Documents.Select(d => d.Id)));
    }

    [Fact]
    public void RootEndpointsFireOnceForAnEmptyDocumentId()
    {
        var element = new MongoWatcherElement();
        var calls = 0;
        // An empty document id registers a root endpoint, and firing an empty id must call it
        // exactly once.
        element.RegisterDocument("root", "", _ => calls++);
        element.Fire("", null);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void OldWatcherKeepsRetryingUntilTheServerIsUp()
    {
        var port = FreePort();
        // The short server-selection timeout makes each attempt fail fast while nothing listens on
        // the port.
        var db = new MongoClient($"mongodb://127.0.0.1:{port}/?serverSelectionTimeoutMS=300").GetDatabase("w61");
        var seen = new ConcurrentQueue<ChangeStreamDocument<BsonDocument>>();
        // The watcher starts before any server exists. After a second of failing, the stub is
        // started on that same port.
        var watcher = new MongoWatcherOld("w61", "w/u1/items", null, db, seen.Enqueue, default);
        Thread.Sleep(1000);
        StartServer(port);
        var items = new MongoClient($"mongodb://127.0.0.1:{port}").GetDatabase("w61").GetCollection<BsonDocument>("#w#items");
        // Each retry inserts a new document into #w#items, the flattened collection of the watched
        // path.
        WaitFor(() => seen.Any(), () => items.InsertOne(new BsonDocument("_id", "u1#" + Guid.NewGuid())));
        watcher.StopAsync().Wait();
    }

    [Fact]
    public async Task MarkExpiredRemovesOnlyExpiredDocumentsAndClearRemovedsDeletesThem()
    {
        var db = Db.Value;
        // Times are epoch milliseconds: old expired a second ago, new expires in an hour, and none
        // has no date.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await db.Document("reports/r1/delays/old").SetAsync(new { ExpirationDate = now - 1000 });
        await db.Document("reports/r1/delays/new").SetAsync(new { ExpirationDate = now + 3600_000 });
        await db.Document("reports/r1/delays/none").SetAsync(new { ExpirationDate = (long?)null });

        // Only old is marked. A second call returns 0, so documents that are already removed are
        // not counted again.
        Assert.Equal(1, db.MarkExpired(now));
        Assert.Equal(0, db.MarkExpired(now));
        Assert.False(db.Document("reports/r1/delays/old").Exists);
        Assert.Single(db.ListRemovedDocuments("#reports#delays"));

        // Purging across all root collections drops the soft-deleted old, which leaves new and
        // none.
        db.ClearRemoveds(db.ListRootCollectionNames(), "", true);
        Assert.Empty(db.ListRemovedDocuments("#reports#delays"));
        Assert.Equal(new[] { "new", "none" }, (await db.Collection("reports/r1/delays").GetSnapshotAsync()).Documents.Select(x => x.Id).OrderBy(x => x));
    }

    [Fact]
    public async Task CopyAndClearKeepToTheirBranchCollectionsAndDatabase()
    {
        var db = Db.Value;
        // A second database on the same client, which receives the copies.
        var other = new SelrivoMongoDb(SelrivoMongo.Instance.MongoClient.GetDatabase("other_" + Guid.NewGuid().ToString("N")[..8]));
        foreach (var path in new[] { "cp/1", "cp/10", "cp/1/sub/s1", "cpx/1" })
            await db.Document(path).SetAsync(new { n = 1 });
        // The branch copy takes cp/1 and its sub collection. It leaves out cp/10, whose id only
        // shares the prefix, and cpx/1.
        db.CopyBranchTo("cp/1", other);
        Assert.Equal(new[] { "#cp", "#cp#sub" }, other.ListRootCollectionNames().OrderBy(x => x));
        Assert.Equal(new[] { "1" }, (await other.Collection("cp").GetSnapshotAsync()).Documents.Select(x => x.Id));
        // An id containing + must also be copied.
        await db.Document("cp/a+b").SetAsync(new { n = 1 });
        db.CopyBranchTo("cp/a+b", other);
        Assert.True(other.Document("cp/a+b").Exists);

        await other.Document("cp/1").DeleteAsync();
        // After cp/1 is deleted, this purge also removes its subdocument cp/1/sub/s1.
        other.ClearRemoveds(other.ListRootCollectionNames(), "", true, true);
        Assert.Empty(other.ListRemovedDocuments("#cp"));
        Assert.False(other.Document("cp/1/sub/s1").Exists);

        await db.Document("cl/1").SetAsync(new { n = 1 });
        await db.Document("cly/1/sub/s1").SetAsync(new { n = 1 });
        await db.Document("cl/1").DeleteAsync();
        // Purging #cl with #cly listed must leave cly/1/sub/s1 alone, since its collection only
        // shares the cl prefix.
        db.ClearRemoveds(new List<string> { "#cl", "#cly", "#cly#sub" }, "", true, true);
        Assert.True(db.Document("cly/1/sub/s1").Exists);
    }
}
