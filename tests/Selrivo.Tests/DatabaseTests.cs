using Selrivo.Core.Commom;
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
        var root = Path.Combine(Path.GetTempPath(), "fss-" + Guid.NewGuid().ToString("N"));
        var storage = new FileSystemStorage(root);
        var data = new byte[] { 1, 2, 3, 4, 5 };

        storage.UploadObject("covers/GreeAlg/10-5-4-3_8.dat", "application/octet-stream", new MemoryStream(data));
        Assert.Equal(new[] { "covers/GreeAlg/10-5-4-3_8.dat" }, storage.ListObjects("covers/GreeAlg/").ToArray());
        Assert.Equal(5, storage.ListObjectsWithSize("covers/").Single().SizeBytes);

        var read = new MemoryStream();
        storage.DownloadObject("covers/GreeAlg/10-5-4-3_8.dat", read);
        Assert.Equal(data, read.ToArray());

        storage.RemoveObject("covers/GreeAlg/10-5-4-3_8.dat");
        Assert.Empty(storage.ListObjects("covers/"));
    }

    [Fact]
    public void MongoRegisterMapsPathPairsToCollectionAndIds()
    {
        var register = MongoUtil.ConvertPathToMongoRegister("a/1/b/2", "3");

        Assert.Equal("#a#b", register.CollectionName);
        Assert.Equal("1#2", register.PathId);
        Assert.Equal("1#2#3", register.DocId);
        Assert.Equal(new[] { "a:1", "b:2" }, register.PathIds.Select(k => k.Key + ":" + k.Value));
        Assert.True(MongoUtil.ConvertPathToMongoRegister("a/*/b").HasWildcard);
        Assert.Equal("3", MongoUtil.GetIdFromDocId(register.DocId));
    }

    [Fact]
    public void WebDbSnapshotsReadWhatTheWebApiReturns()
    {
        var json = "[{\"_id\":\"u1#L2\",\"id\":\"L2\",\"num\":20,\"tags\":[\"a\",\"b\"],\"sub\":{\"x\":1}},{\"_id\":\"u1#L3\",\"num\":30}]";
        var docs = ((object[])JSonUtil.DeserializeData(json)).Cast<IDictionary<string, object>>().ToList();
        var query = new WebDb.QuerySnapshot(docs);

        Assert.Equal(2, query.Count);
        Assert.Equal(new[] { "L2", "L3" }, query.Documents.Select(d => d.Id));
        var first = query.Documents[0];
        Assert.True(first.Exists);
        Assert.Equal(20, first.GetValue<int>("num"));
        Assert.Equal(new object[] { "a", "b" }, (object[])first.ToDictionary()["tags"]);
        Assert.Equal(1L, ((Dictionary<string, object>)first.ToDictionary()["sub"])["x"]);

        Assert.False(new WebDb.DocumentSnapshot(new Dictionary<string, object> { ["num"] = 1 }).Exists);
        Assert.Null(JSonUtil.DeserializeData("null"));
    }
}
