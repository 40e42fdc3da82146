using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Settings;
using Xunit;

namespace Selrivo.Tests;

public class CommonsTests
{
    [Fact]
    public void ShippedSettingsBindToWebModeWithFileSystemStorage()
    {
        // With no overrides, Load binds the shipped settings.
        var settings = TestSettings.Load();

        Assert.Equal(SelrivoEnvironment.NoSqlDatabaseType.WebApi, SelrivoEnvironment.GetCurrentNoSqlDatabase());
        Assert.Equal(SelrivoEnvironment.NoSqlDatabaseType.SELRIVOWEB, settings.DatabaseType);
        Assert.Equal(BlobStorageProviders.FileSystem, settings.BlobStorage.Provider);
        Assert.Contains(ErrorCode.NotTreated, settings.DebugSettings.DebugAllwaysOnCodes);
        Assert.EndsWith("/api", SelrivoEnvironment.WebApiAddress);
        // [..^4] drops the 4 characters of "/api", so the SignalR hub sits on the same host under
        // /lanlaria.
        Assert.Equal(SelrivoEnvironment.WebApiAddress[..^4] + "/lanlaria", SelrivoEnvironment.SignalRAddress());
        Assert.Equal($"http://localhost:{settings.LocalSignalRPort}/lanlaria", LocalSignalR.HubUrl());
    }

    [Fact]
    public void BetFileReadsPagesOfOldAndNewFormats()
    {
        var oldFile = Path.GetTempFileName();
        var newFile = Path.GetTempFileName();
        // antigo: [números por aposta] + registros; novo: 'x', coringas, números + registros
        File.WriteAllBytes(oldFile, new byte[] { 3, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
        File.WriteAllBytes(newFile, new byte[] { (byte)'x', 1, 2, 1, 2, 9, 3, 4, 8, 5, 6, 7 });

        // The expected pages fit item index = third argument + first × second. Here that is 1 +
        // 1×1 = 2, the record {7,8,9}.
        var page = BetFile.GetBetItemsFromFile(1, 1, 1, oldFile);
        Assert.Equal(new[] { 7, 8, 9 }, Assert.Single(page).bet);
        Assert.Equal(3, BetFile.GetBetItemsFromFile(0, 10, 0, oldFile).Count);

        // The new header says 1 joker and 2 numbers per bet. Records are 3 bytes, numbers first
        // and then the joker, so {3,4,8} becomes bet {3,4} with joker {8}.
        var items = BetFile.GetBetItemsFromFile(0, 2, 1, newFile);
        Assert.Equal(2, items.Count);
        Assert.Equal(new[] { 3, 4 }, items[0].bet);
        Assert.Equal(new[] { 8 }, items[0].jockers);
        Assert.Equal(new[] { 5, 6 }, items[1].bet);
        // A missing file yields an empty page, not an exception.
        Assert.Empty(BetFile.GetBetItemsFromFile(0, 2, 0, newFile + ".missing"));
    }

    [Fact]
    public void BetFileCompressionRoundTripsAndPassesPlainFilesThrough()
    {
        var source = Path.GetTempFileName();
        var packed = Path.GetTempFileName();
        var data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
        File.WriteAllBytes(source, data);

        Assert.True(BetFileCompression.CompressToFile(source, packed) > 0);
        using var unpacked = new MemoryStream();
        using (var input = File.OpenRead(packed))
            BetFileCompression.WriteDecompressed(input, unpacked);
        Assert.Equal(data, unpacked.ToArray());

        using var plain = new MemoryStream();
        // Uncompressed input is copied through unchanged.
        using (var input = File.OpenRead(source))
            BetFileCompression.WriteDecompressed(input, plain);
        Assert.Equal(data, plain.ToArray());
    }

    [Fact]
    public void ServerConfigurationIsAppliedSavedAndLoadedBack()
    {
        var settings = TestSettings.Load();

        ServerConfigurationStore.Apply(new ServerConfiguration { Tier = ServerTiers.Primary, Enabled = true, Operations = new[] { "online", "greedy" } });
        ServerConfigurationStore.Apply(new ServerConfiguration { Tier = ServerTiers.Tertiary, Enabled = true, Operations = new[] { "greedy" } });
        // Only the list from the tertiary configuration applied second is effective.
        Assert.Equal(new[] { "greedy" }, ServerConfigurationStore.EffectiveOperations);

        // A relative WorkDirectory is resolved against the application base directory.
        var path = Path.Combine(Path.GetFullPath(settings.WorkDirectory, AppContext.BaseDirectory), "server-configuration.json");
        // Editing the saved file proves that LoadFromDisk rereads the disk instead of keeping the
        // state in memory.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"greedy\"", "\"linear\""));
        ServerConfigurationStore.LoadFromDisk();
        Assert.Equal(new[] { "linear" }, ServerConfigurationStore.EffectiveOperations);
        Assert.Equal(ServerTiers.Server, ServerConfigurationStore.EffectiveTier);
    }

    [Fact]
    public void DebuggerWritesAlwaysOnCodesAndFilteredCodesOnlyWhenTheFilterMatches()
    {
        TestSettings.Load();
        var output = new StringWriter();
        // Console.Out is restored in finally, so a failure here cannot redirect output for other
        // tests.
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var debugger = SelrivoDebugger.Instance;
            debugger.Log(ErrorCode.NotTreated, "sempre-ligado");
            debugger.SetFilteredOnCodes(new List<FilterConditions>
            {
                new FilterConditions { Code = 77, FiltersContains = new List<string> { "GreeAlg" }, FiltersNotContains = new List<string> { "10-5" } },
            });
            debugger.Log(77, "filtro-ok", "GreeAlg 12-6-5-4", "12-6-5-4");
            // This context lacks GreeAlg, and the next one contains 10-5. Both messages contain
            // "falha", so one DoesNotContain check covers both.
            debugger.Log(77, "filtro-contem-falha", "SimAnn", "12-6");
            debugger.Log(77, "filtro-nao-contem-falha", "GreeAlg", "10-5-4-3");
            // Code 78 is neither always-on nor filtered.
            debugger.Log(78, "codigo-desligado");
        }
        finally
        {
            Console.SetOut(console);
        }

        var text = output.ToString();
        Assert.Contains("sempre-ligado", text);
        Assert.Contains("filtro-ok", text);
        Assert.DoesNotContain("falha", text);
        Assert.DoesNotContain("codigo-desligado", text);
    }
}
