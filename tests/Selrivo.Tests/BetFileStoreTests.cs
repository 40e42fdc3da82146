using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Database;
using Selrivo.Core.Database.BlobStorage;
using Selrivo.Lib.Utils;
using Xunit;

namespace Selrivo.Tests;

public class BetFileStoreTests
{
    // Pasta de blob comum a todos os testes (o StorageFactory guarda o storage num estático).
    static readonly string BlobFolder = Path.Combine(Path.GetTempPath(), "selrivo-tests-blob");

    /// <summary>
    /// Every test shares one blob folder but gets its own work directory. The work directory ends
    /// with a separator because the tests append relative paths to it directly.
    /// </summary>
    static string Setup()
    {
        TestSettings.Load(new Dictionary<string, string>
        {
            ["RenviTiaConfig:BlobStorage:Provider"] = "FileSystem",
            ["RenviTiaConfig:BlobStorage:Directory"] = BlobFolder
        });
        // StorageFactory keeps its storage in a static, so it is reset here to pick up the
        // settings just loaded.
        StorageFactory.Reset();
        var work = Path.Combine(Path.GetTempPath(), "bfs-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        SingletonPattern<DatabaseManager>.Instance.WorkDirectory = work;
        return work;
    }

    [Fact]
    public void ResolveBetFileDownloadsTheBlobCopyIntoTheLocalCache()
    {
        var work = Setup();
        var user = Guid.NewGuid().ToString("N");
        var plain = Path.GetTempFileName();
        var packed = Path.GetTempFileName();
        File.WriteAllBytes(plain, new byte[] { 3, 1, 2, 3, 4, 5, 6 });
        // The blob holds the compressed copy. The file resolved below must equal the uncompressed
        // bytes.
        BetFileCompression.CompressToFile(plain, packed);
        using (var stream = File.OpenRead(packed))
            StorageFactory.Bets.UploadObject($"lottolocos/{user}/lotteries/L1/bets/B1/sol.dat", "application/octet-stream", stream);

        var local = BetFileStore.ResolveBetFile(user, "L1", "B1", "sol");

        // The local cache path mirrors the blob key under the work directory.
        Assert.Equal(work + $"lottolocos/{user}/lotteries/L1/bets/B1/sol.dat", local);
        Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(local));
        Assert.Null(BetFileStore.ResolveBetFile(user, "L1", "B1", "missing"));
    }

    [Fact]
    public void ExpireLocalCacheRemovesUnusedAndOverCapFilesThatHaveABlobCopy()
    {
        var work = Setup();
        var folder = $"lottolocos/{Guid.NewGuid():N}/lotteries/L/bets/B/";
        string Local(string name, int daysAgo, bool withCopy)
        {
            var path = work + folder + name;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[10]);
            // The age of a file is taken from its last write time, so it is backdated here.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
            if (withCopy)
                StorageFactory.Bets.UploadObject(folder + name, "application/octet-stream", new MemoryStream(new byte[10]));
            return path;
        }
        var old = Local("old.dat", 40, true);
        var noCopy = Local("nocopy.dat", 40, false);
        var older = Local("r1.dat", 2, true);
        var newer = Local("r2.dat", 1, true);

        // Every file is 10 bytes. The 40-day file with a copy expires by age. The 40-day file
        // without a copy stays and still counts, so 30 bytes remain, over the cap of 25. The
        // oldest file with a copy, r1, then goes too, leaving 20, so 2 files are removed.
        Assert.Equal(2, BetFileStore.ExpireLocalCache(TimeSpan.FromDays(30), 25).Result);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(noCopy));
        Assert.False(File.Exists(older));
        Assert.True(File.Exists(newer));
    }
}
