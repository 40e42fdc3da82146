/*
 * Checks the storage and database adapters one at a time. File-system and Web API proxy storage
 * are checked by upload, list, download and remove round trips, plus an escape from the root
 * folder. Mongo path mapping and WebDb snapshots are checked on fixed inputs, with no connection.
 * The WebDb listener tests connect to the hub through Hub, drive it with real writes or with
 * ChangeSnapshot values passed to ChangeListener.Fire, and poll with Until. The last two tests
 * check that the Firestore adapter stops a listener on cancellation and refuses merge writes.
 */
using System.Collections.Concurrent;
using Google.Cloud.Firestore;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database.BlobStorage;
using Selrivo.Core.Database.MongoCast;
using Selrivo.Core.DatabaseInterfaces;
using Xunit;
using WebDb = Selrivo.Core.Database.WebDbCast;

namespace Selrivo.Tests;

public class DatabaseTests
{
    [Fact]
    public void FileSystemStorageUploadsListsDownloadsAndRemoves()
    {
        // A random folder under the temp path keeps separate runs apart.
        var root = Path.Combine(Path.GetTempPath(), "fss-" + Guid.NewGuid().ToString("N"));
        var storage = new FileSystemStorage(root);
        var data = new byte[] { 1, 2, 3, 4, 5 };

        storage.UploadObject("covers/GreeAlg/10-5-4-3_8.dat", "application/octet-stream", new MemoryStream(data));
        // ListObjects takes a key prefix and returns full keys.
        Assert.Equal(new[] { "covers/GreeAlg/10-5-4-3_8.dat" }, storage.ListObjects("covers/GreeAlg/").ToArray());
        // The shorter prefix covers/ still finds the nested object and reports its five bytes.
        Assert.Equal(5, storage.ListObjectsWithSize("covers/").Single().SizeBytes);

        var read = new MemoryStream();
        storage.DownloadObject("covers/GreeAlg/10-5-4-3_8.dat", read);
        Assert.Equal(data, read.ToArray());

        storage.RemoveObject("covers/GreeAlg/10-5-4-3_8.dat");
        Assert.Empty(storage.ListObjects("covers/"));
    }

    [Fact]
    public void FileSystemStorageRefusesASiblingFolderThatStartsWithTheRootName()
    {
        var root = Path.Combine(Path.GetTempPath(), "fss-" + Guid.NewGuid().ToString("N"));
        var storage = new FileSystemStorage(root);

        // ../fss-<id>-x resolves beside the root, to a folder whose name starts with the root's
        // name. A check on the path's string prefix alone would accept it, so the storage must
        // throw here instead.
        Assert.Throws<UnauthorizedAccessException>(() => storage.UploadObject($"../{Path.GetFileName(root)}-x/a.dat", "application/octet-stream", new MemoryStream([1])));
        // The throw must come before any directory is created.
        Assert.False(Directory.Exists(root + "-x"));
    }

    [Fact]
    public void WebApiProxyStorageWithItsOwnUserTakesAnApiAddressEndingInApi()
    {
        // ApiAddress ends in /api/ with a trailing slash, and the proxy signs in with its own
        // account.
        var storage = StorageFactory.Create(new BlobStorageSettings
        {
            Provider = BlobStorageProviders.WebApiProxy, ApiAddress = WebApiStandIn.Root + "/api/", UserName = "servidor@localhost", Password = "servidor"
        });
        // A Guid folder gives each run its own object key.
        var path = $"covers/{Guid.NewGuid():N}/a.dat";

        storage.UploadObject(path, "application/octet-stream", new MemoryStream([1, 2]));
        var read = new MemoryStream();
        storage.DownloadObject(path, read);
        Assert.Equal(new byte[] { 1, 2 }, read.ToArray());
    }

    [Fact]
    public void MongoRegisterMapsPathPairsToCollectionAndIds()
    {
        // Path segments alternate between collection and id: a/1/b/2 yields collections a and b
        // and ids 1 and 2, and 3 is the document id.
        var register = MongoUtil.ConvertPathToMongoRegister("a/1/b/2", "3");

        // Each collection name gets a # prefix and the names are joined. The ids are joined with
        // #, and the document id is appended last.
        Assert.Equal("#a#b", register.CollectionName);
        Assert.Equal("1#2", register.PathId);
        Assert.Equal("1#2#3", register.DocId);
        Assert.Equal(new[] { "a:1", "b:2" }, register.PathIds.Select(k => k.Key + ":" + k.Value));
        // A * in place of an id marks the register as a wildcard.
        Assert.True(MongoUtil.ConvertPathToMongoRegister("a/*/b").HasWildcard);
        // GetIdFromDocId takes the part after the last #, which here is 3.
        Assert.Equal("3", MongoUtil.GetIdFromDocId(register.DocId));
    }

    [Fact]
    public void WebDbSnapshotsReadWhatTheWebApiReturns()
    {
        // The second document has no id field, so its Id must come from _id.
        var json = "[{\"_id\":\"u1#L2\",\"id\":\"L2\",\"num\":20,\"tags\":[\"a\",\"b\"],\"sub\":{\"x\":1}},{\"_id\":\"u1#L3\",\"num\":30}]";
        var docs = ((object[])JSonUtil.DeserializeData(json)).Cast<IDictionary<string, object>>().ToList();
        var query = new WebDb.QuerySnapshot(docs);

        Assert.Equal(2, query.Count);
        // L3 comes from u1#L3, the part after the #.
        Assert.Equal(new[] { "L2", "L3" }, query.Documents.Select(d => d.Id));
        var first = query.Documents[0];
        Assert.True(first.Exists);
        Assert.Equal(20, first.GetValue<int>("num"));
        Assert.Equal(new object[] { "a", "b" }, (object[])first.ToDictionary()["tags"]);
        // JSON integers arrive as long, and nested objects arrive as Dictionary<string, object>.
        Assert.Equal(1L, ((Dictionary<string, object>)first.ToDictionary()["sub"])["x"]);

        // Without _id, the snapshot reports Exists false even though it has fields.
        Assert.False(new WebDb.DocumentSnapshot(new Dictionary<string, object> { ["num"] = 1 }).Exists);
        Assert.Null(JSonUtil.DeserializeData("null"));
    }

    [Fact]
    public void WebDbSnapshotGivesEmptyListsForAMissingField()
    {
        var snapshot = new WebDb.DocumentSnapshot(new Dictionary<string, object> { ["_id"] = "a", ["nums"] = null });

        // A field that is null and a field that is absent must both read as empty lists, not null.
        Assert.Empty(snapshot.GetValue<List<long>>("nums"));
        Assert.Empty(snapshot.GetValue<List<string>>("tags"));
    }

    // Conexao ao hub do substituto, como o servidor local.
    private static async Task<WebDb.WebApiConnection> Hub()
    {
        _ = WebApiStandIn.Root;
        // Every test shares the singleton connection. A token is fetched before Start is called in
        // LocalServer mode.
        var connection = SingletonPattern<WebDb.WebApiConnection>.Instance;
        await connection.GetTokenAsync();
        connection.Start(WebDb.WebApiConnection.WebApiConnectionModes.LocalServer);
        await Until(connection.IsConnected);
        return connection;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times at 100 ms intervals, about ten seconds, and then asserts, so a
        // condition that never holds fails the test.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task WebDbDocumentListenerReplaysNoOldChangeOverAReload()
    {
        // A random collection name keeps the listeners of different runs apart.
        var doc = new WebDb.DocumentReference("l" + Guid.NewGuid().ToString("N"), "a", await Hub());
        await doc.SetAsync(new { v = 1 });
        var seen = new ConcurrentQueue<int>();
        var listener = (ChangeListener)doc.Listen(s => seen.Enqueue(s.GetValue<int>("v")));
        // The first call is the initial load with v=1, and each later write adds one more.
        await Until(() => seen.Count == 1);
        await doc.SetFieldsAsync(new { v = 2 });
        await doc.SetFieldsAsync(new { v = 3 });
        await Until(() => seen.Count == 3);

        // The reload must deliver the current value 3 once, not replay the 2 and 3 already seen.
        listener.Fire(null); // o que a reconexao faz: carrega de novo
        await Until(() => seen.Count >= 4);
        // The extra 500 ms gives any replay time to arrive before the sequence is compared.
        await Task.Delay(500);
        Assert.Equal(new[] { 1, 2, 3, 3 }, seen);
    }

    [Fact]
    public async Task WebDbOnSnapshotReturnsWhatRemovesTheListener()
    {
        var doc = new WebDb.DocumentReference("l" + Guid.NewGuid().ToString("N"), "a", await Hub());
        await doc.SetAsync(new { v = 1 });
        var seen = new ConcurrentQueue<int>();
        // OnSnapshot returns a delegate, and calling it with three nulls detaches the listener.
        var unsubscribe = doc.OnSnapshot(s => seen.Enqueue(s.GetValue<int>("v")));
        await Until(() => seen.Count == 1);

        unsubscribe(null, null, null);
        await doc.SetFieldsAsync(new { v = 2 });
        // After a second, v=2 must not have reached the detached listener.
        await Task.Delay(1000);
        Assert.Equal(new[] { 1 }, seen);
    }

    [Fact]
    public async Task WebDbQueryListenerHoldsAnInsertSeenBeforeTheLoadOnce()
    {
        var collection = new WebDb.CollectionReference("l" + Guid.NewGuid().ToString("N"), await Hub());
        var counts = new ConcurrentQueue<int>();
        // Each callback records the query's document count.
        var listener = (ChangeListener)collection.Listen(s => counts.Enqueue(s.Count));
        await Task.Delay(300);
        await collection.Document("a").SetAsync(new { v = 1 }); // antes da carga inicial (1 s)
        await Until(() => counts.Count >= 1);
        // Waiting past the initial load means the insert could have been seen both as a change and
        // in the load.
        await Task.Delay(1000);

        listener.Fire(null);
        await Task.Delay(1000);
        // A count of 2 would mean document a was counted twice, once from the change and once from
        // the load.
        Assert.DoesNotContain(2, counts);
        // After the reload, the last count is still one document.
        Assert.Equal(1, counts.Last());
    }

    [Fact]
    public async Task WebDbLiveQueryFiltersBeforeTheLimit()
    {
        var collection = new WebDb.CollectionReference("l" + Guid.NewGuid().ToString("N"), await Hub());
        var ids = new ConcurrentQueue<string[]>();
        var listener = (ChangeListener)collection.Where("group", "==", "odd").Limit(1).Listen(s => ids.Enqueue(s.Documents.Select(d => d.Id).ToArray()));
        // The first callback is the initial load of the empty collection.
        await Until(() => ids.Count == 1);

        // Mudancas como o hub as entrega: "a" entra, deixa de casar com o filtro, "b" entra.
        listener.Fire(new WebDb.ChangeSnapshot { operationType = 0, fullDocument = new() { ["_id"] = "a", ["group"] = "odd" } });
        // As used here, operationType 1 is an update. After it, a has group even and no longer
        // matches the filter.
        listener.Fire(new WebDb.ChangeSnapshot
        {
            operationType = 1, documentKey = new() { ["_id"] = "a" },
            updateDescription = new() { UpdatedFields = new Dictionary<string, object> { ["group"] = "even" }, RemovedFields = [] }
        });
        listener.Fire(new WebDb.ChangeSnapshot { operationType = 0, fullDocument = new() { ["_id"] = "b", ["group"] = "odd" } });
        // b can be the result only if a, no longer matching, is dropped before the limit of one is
        // applied; otherwise a would hold the single slot.
        Assert.Equal(new[] { "b" }, ids.Last());
    }

    [Fact]
    public async Task GetItemsFromFileAnswersAfterTheConnectionIsRebuilt()
    {
        var connection = await Hub();
        // The local server's machine id addresses the GetItemsFromFile request.
        var machine = (await MachineIdentifier.GetLocalServerData()).MachineId;
        await connection.AnnounceMachineAsync();
        // A missing file still gets a non-null answer, so this checks the round trip over the
        // connection, not file content.
        Assert.NotNull(connection.GetItemsFromFile(machine, "u", "L1", "B1", "missing", 0, 10, 0));

        // Connection must become null after Stop before Hub builds a new one, and the machine is
        // announced again on that new connection.
        connection.Stop();
        await Until(() => connection.Connection == null);
        await Hub();
        await connection.AnnounceMachineAsync();
        Assert.NotNull(connection.GetItemsFromFile(machine, "u", "L1", "B1", "missing", 0, 10, 0));
    }

    [Fact]
    public async Task FirestoreListenerStopsWhenItsTokenIsCancelled()
    {
        // A fresh project id per test keeps the data of separate runs apart.
        var db = FirestoreDb.Create("tests-" + Guid.NewGuid().ToString("N"));
        var calls = 0;
        var cancel = new CancellationTokenSource();
        new FirestoreCast.Query(db.Collection("c")).Listen(_ => Interlocked.Increment(ref calls), cancel.Token);
        // The first call is the initial snapshot of the empty collection.
        await Until(() => calls == 1);

        cancel.Cancel();
        await db.Document("c/a").SetAsync(new { v = 1 });
        await Task.Delay(300);
        // No second call after the write shows that cancelling the token ended the listener.
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task FirestoreMergeIsRefusedInsteadOfOverwriting()
    {
        var doc = new FirestoreCast.DocumentReference(FirestoreDb.Create("tests-" + Guid.NewGuid().ToString("N")).Document("c/a"));
        await doc.SetAsync(new { a = 1, b = 2 });

        await Assert.ThrowsAsync<NotImplementedException>(() => doc.SetAsync(new { a = 3 }, SetOptions.MergeAll));
        // b is still 2, so the refused merge wrote nothing and did not overwrite the document.
        Assert.Equal(2, (await doc.GetSnapshotAsync()).GetValue<int>("b"));
    }
}
