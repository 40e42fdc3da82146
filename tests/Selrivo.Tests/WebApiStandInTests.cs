/*
 * Exercises the real database and connection classes against the stubs/WebApi server: document
 * writes and merges, filtered queries, live listeners and storage objects. Each test goes through
 * Db, which starts the server first, and uses random ids so tests never read each other's data.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Database;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.DatabaseInterfaces;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// SelrivoWebDb e WebApiConnection de verdade contra stubs/WebApi numa porta livre.
/// </summary>
public class WebApiStandInTests
{
    private static IDatabase Db()
    {
        _ = WebApiStandIn.Root;
        return SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase()!;
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static async Task<T> Within<T>(TaskCompletionSource<T> source)
    {
        // Waits at most 10 seconds. If the source has not completed, WhenAny returns the delay
        // task and Assert.Same fails.
        Assert.Same(source.Task, await Task.WhenAny(source.Task, Task.Delay(10000)));
        return await source.Task;
    }

    [Fact]
    public async Task DocumentsAreSetMergedReadAndSoftDeleted()
    {
        var doc = Db().Document($"lottolocos/{NewId()}/lotteries/L1");
        await doc.SetAsync(new Dictionary<string, object> { ["name"] = "Mega", ["num"] = 6 });
        // Only num changes. The name written by the earlier set survives, as the read below shows.
        await doc.SetFieldsAsync(new { num = 7 });

        var read = await doc.GetSnapshotAsync();
        Assert.True(read.Exists);
        // The snapshot id is the last segment of the document path.
        Assert.Equal("L1", read.Id);
        Assert.Equal("Mega", read.GetValue<string>("name"));
        Assert.Equal(7, read.GetValue<int>("num"));
        // Asking for num alone returns a snapshot without name.
        Assert.False((await doc.GetSnapshotSpecificFieldsAsync(["num"])).Contains("name"));

        await doc.DeleteAsync();
        Assert.False((await doc.GetSnapshotAsync()).Exists);
    }

    [Fact]
    public async Task QueriesFilterSortLimitAndCount()
    {
        var collection = Db().Collection("q" + NewId());
        for (var i = 1; i <= 5; i++)
            await collection.Document("d" + i).SetAsync(new { num = i, group = i % 2 == 0 ? "even" : "odd" });

        var odd = collection.Where("group", "==", "odd");
        // The odd group is d1, d3 and d5. Requiring num >= 2 leaves d3 and d5, descending order
        // puts d5 first, and limit 1 keeps only d5.
        var top = await odd.Where("num", ">=", 2).OrderBy("num", "desc").Limit(1).GetSnapshotAsync();
        Assert.Equal(new[] { "d5" }, top.Documents.Select(d => d.Id));
        var all = await collection.OrderBy("num", "desc").GetSnapshotAsync();
        Assert.Equal(new[] { "d5", "d4", "d3", "d2", "d1" }, all.Documents.Select(d => d.Id));
        Assert.Equal(3, await ((Query)odd).CountAsync());
    }

    [Fact]
    public async Task ListenersSeeALaterWrite()
    {
        var db = Db();
        var connection = SingletonPattern<WebApiConnection>.Instance;
        // Listeners need a live connection: first a token, then Start, then up to 100 checks 100
        // ms apart.
        await connection.GetTokenAsync();
        connection.Start(WebApiConnection.WebApiConnectionModes.LocalServer);
        for (var i = 0; i < 100 && !connection.IsConnected(); i++)
            await Task.Delay(100);
        Assert.True(connection.IsConnected());

        var collection = db.Collection("l" + NewId());
        var doc = collection.Document("a");
        await doc.SetAsync(new { v = 1 });
        var docFirst = new TaskCompletionSource<bool>();
        var docSeen = new TaskCompletionSource<bool>();
        // The first callback carries v=1 and completes docFirst. The callback after the later
        // write carries v=2 and completes docSeen. TrySetResult ignores repeat callbacks.
        doc.Listen(s => (s.GetValue<int>("v") == 1 ? docFirst : docSeen).TrySetResult(true));
        var queryFirst = new TaskCompletionSource<bool>();
        var querySeen = new TaskCompletionSource<bool>();
        // The query starts empty, since no document has v=2, which completes queryFirst. The later
        // write makes it non-empty and completes querySeen.
        collection.WhereEqualTo("v", 2).Listen(s => (s.Count == 0 ? queryFirst : querySeen).TrySetResult(true));
        // Both initial callbacks must arrive before the write, so the later ones can be told apart
        // from them.
        await Within(docFirst);
        await Within(queryFirst);

        await doc.SetFieldsAsync(new { v = 2 });
        Assert.True(await Within(docSeen));
        Assert.True(await Within(querySeen));
    }

    [Fact]
    public async Task StorageRoundTripsAndMissingFileThrows()
    {
        var storage = Db().Storage;
        var path = $"covers/{NewId()}/a.dat";
        storage.UploadObject(path, "application/octet-stream", new MemoryStream([1, 2, 3]));
        var read = new MemoryStream();
        storage.DownloadObject(path, read);
        Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());

        storage.RemoveObject(path);
        // After removal, downloading the same path throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => storage.DownloadObject(path, new MemoryStream()));
        // O substituto do servidor de licenças sempre recusa: sem licença lida, ninguém é fantasma.
        Assert.False(await SingletonPattern<WebApiConnection>.Instance.IsUserGhost("u1"));
    }
}
