using System.Diagnostics;
using CoverProcess;
using GodNumber.CPlusPlus;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Tasks;
using Xunit;

namespace Selrivo.Tests;

public class CoverProcessTests
{
    private static IDatabase Db => SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();

    [Fact]
    public async Task HandStartedRunPublishesAFileThatCovers()
    {
        var api = WebApiStandIn.Root + "/api";
        // Na Web API o CoverProcess só entra com o token de servidor gravado na máquina; o do teste fica lá durante a roda.
        var saved = File.Exists(ServerTokenStore.FilePath) ? File.ReadAllBytes(ServerTokenStore.FilePath) : null;
        // The existing token file is kept as raw bytes so the finally block can restore it
        // exactly. The new server token expires an hour from now, well beyond the 120 s wait
        // below.
        ServerTokenStore.Save(MachineIdentifier.GetMachineId(), await SingletonPattern<WebApiConnection>.Instance.GetTokenAsync(), DateTime.UtcNow.AddHours(1));
        try
        {
            // The arguments are the method code and the v-k-m-t key.
            var start = new ProcessStartInfo(InstallLayout.CoverProcessPath, "GreeAlg 10-5-4-3");
            // The double underscore is the .NET configuration section separator. This overrides
            // RenviTiaConfig:RenviTiaWebApi:ApiAddress for the child process only.
            start.Environment["RenviTiaConfig__RenviTiaWebApi__ApiAddress"] = api;
            using var process = Process.Start(start)!;
            // If WaitForExit returns false after 120 s, the test fails. Exit code 0 is the only
            // accepted result.
            Assert.True(process.WaitForExit(120_000));
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            // This runs even when an assertion above throws, so the machine's earlier token file
            // is put back, or deleted if there was none.
            if (saved == null) ServerTokenStore.Delete();
            else File.WriteAllBytes(ServerTokenStore.FilePath, saved);
        }

        // cost is the block count and is embedded in the published file name, so a cost of 8 would
        // give 10-5-4-3_8.dat.
        var entry = (await Db.Document("methods/GreeAlg/cover-solutions/10-5-4-3").GetSnapshotAsync()).ToDictionary();
        var cost = Convert.ToInt32(entry["cost"]);
        Assert.Equal((int)TaskStatuses.Published, Convert.ToInt32(entry["status"]));
        Assert.Equal($"10-5-4-3_{cost}.dat", entry["file-name"]);
        Assert.False((await Db.Document("methods/GreeAlg/processing-tasks/10-5-4-3").GetSnapshotAsync()).Exists);
        // No modo WebApi o arquivo vai para o armazenamento da Web API, a pasta do substituto.
        var file = Path.Combine(WebApiStandIn.DataFolder, "storage", "covers", "GreeAlg", $"10-5-4-3_{cost}.dat");
        // Each line is a decimal UInt128 rank. Decode with k=5 turns it into a block mask, and
        // each mask is then checked to have five bits set.
        var blocks = File.ReadAllLines(file).Select(line => CoverMachineBase.Decode(UInt128.Parse(line), 5)).ToList();
        Assert.Equal(cost, blocks.Count);
        Assert.All(blocks, block => Assert.Equal(5, (int)UInt128.PopCount(block)));
        // Scans all 1024 masks of 10 bits. Each mask with four bits set is a draw that some block
        // must meet in at least three points.
        for (UInt128 draw = 0; draw < 1 << 10; draw++)
            if (UInt128.PopCount(draw) == 4)
                Assert.Contains(blocks, block => UInt128.PopCount(block & draw) >= 3);
    }

    [Fact]
    public async Task PublicRunWakesItsDependentAndDeletesTheProcessingTask()
    {
        // The value is discarded. Only the access to Root matters, and it must come before any
        // database call.
        _ = WebApiStandIn.Root;
        const string key = "9-4-3-2", bet = "lottolocos/U1/lotteries/L1/bets/B1";
        // Status 0 marks the key as queued and unsolved. In the dependency, path names the bet's
        // method task to wake and bet-task names the bet's own task.
        await Db.Document("methods/GreeAlg/cover-solutions/" + key).SetAsync(new Dictionary<string, object> { ["v"] = 9, ["k"] = 4, ["m"] = 3, ["t"] = 2, ["status"] = 0 });
        await Db.Document("methods/GreeAlg/processing-tasks/" + key).SetAsync(new Dictionary<string, object> { ["status"] = 0 });
        await Db.Document(bet).SetAsync(new Dictionary<string, object> { ["status"] = 1 });
        await Db.Document(bet + "/methods/GreeAlg").SetAsync(new Dictionary<string, object> { ["name"] = "x" });
        await Db.Document(bet + "/tasks/T1").SetAsync(new Dictionary<string, object> { ["status"] = 1 });
        await Db.Document($"methods/GreeAlg/cover-solutions/{key}/dependecies/D1").SetAsync(new Dictionary<string, object>
            { ["path"] = bet + "/methods/GreeAlg/tasks/T1", ["bet-task"] = bet + "/tasks/T1" });

        // Solve takes the key and the processing-tasks collection that holds its task document.
        await new Solver { Method = new NewGreedyAlgorithm() }.Solve(key, "methods/GreeAlg/processing-tasks");

        var dependent = await Db.Document(bet + "/methods/GreeAlg/tasks/T1").GetSnapshotAsync();
        // Waking writes progress 100 and status Published on the dependency's path, and the bet
        // task goes from status 1 to 0.
        Assert.Equal(100, dependent.GetValue<double>("progress"));
        Assert.Equal((int)TaskStatuses.Published, dependent.GetValue<int>("status"));
        Assert.Equal(0, (await Db.Document(bet + "/tasks/T1").GetSnapshotAsync()).GetValue<int>("status"));
        Assert.False((await Db.Document("methods/GreeAlg/processing-tasks/" + key).GetSnapshotAsync()).Exists);
        // Single fails if the run wrote no audit record for this key, or more than one.
        var audit = (await Db.Collection("task-executions").WhereEqualTo("key", key).GetSnapshotAsync()).Documents.Single();
        Assert.Equal("completed", audit.GetValue<string>("status"));
    }

    [Fact]
    public async Task PauseSeenOnlyByTheFinalPollLetsTheFinishedRunWakeItsDependent()
    {
        _ = WebApiStandIn.Root;
        // This key is larger than 9-4-3-2, so the run stays in progress long enough for the poll
        // below to see it.
        const string key = "22-6-5-4", bet = "lottolocos/U2/lotteries/L1/bets/B1", task = "methods/GreeAlg/processing-tasks/" + key;
        await Db.Document("methods/GreeAlg/cover-solutions/" + key).SetAsync(new Dictionary<string, object> { ["v"] = 22, ["k"] = 6, ["m"] = 5, ["t"] = 4, ["status"] = 0 });
        await Db.Document(task).SetAsync(new Dictionary<string, object> { ["status"] = 0 });
        await Db.Document(bet).SetAsync(new Dictionary<string, object> { ["status"] = 1 });
        await Db.Document(bet + "/methods/GreeAlg").SetAsync(new Dictionary<string, object> { ["name"] = "x" });
        await Db.Document(bet + "/tasks/T1").SetAsync(new Dictionary<string, object> { ["status"] = 1 });
        await Db.Document($"methods/GreeAlg/cover-solutions/{key}/dependecies/D1").SetAsync(new Dictionary<string, object>
            { ["path"] = bet + "/methods/GreeAlg/tasks/T1", ["bet-task"] = bet + "/tasks/T1" });

        var run = new Solver { Method = new NewGreedyAlgorithm() }.Solve(key, "methods/GreeAlg/processing-tasks");
        // A pausa chega com a roda andando (ela dura bem menos de 30 s): só a leitura final a vê.
        while (!run.IsCompleted && !(await Db.Document(task).GetSnapshotAsync()).ToDictionary().ContainsKey("progress"))
            await Task.Delay(100);
        await Db.Document(task).SetFieldsAsync(new Dictionary<string, object> { ["state"] = "pause" });
        await run;

        // Status 0 on the bet task and no waiting-tasks entry show that the finished run woke its
        // dependent instead of requeuing the key.
        Assert.Equal(0, (await Db.Document(bet + "/tasks/T1").GetSnapshotAsync()).GetValue<int>("status"));
        Assert.False((await Db.Document("methods/GreeAlg/waiting-tasks/" + key).GetSnapshotAsync()).Exists);
    }
}
