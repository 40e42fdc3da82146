using CoverProcess;
using GodNumber.CPlusPlus;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Lib.Operations;
using Selrivo.Lib.Tasks;
using Xunit;

namespace Selrivo.Tests;

public class CustomerTasksTests
{
    private static IDatabase Db => SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();

    private static string User;

    // Aposta e tarefa como o cliente as grava: documento da aposta, tarefa em waiting e o usuário na fila.
    private static async Task<string> QueueTaskAsync(string bet, BetTaskTypes type, int[] numbers, int k, int m, int t)
    {
        _ = WebApiStandIn.Root;
        User = "U" + Guid.NewGuid().ToString("N")[..8];
        SingletonPattern<DatabaseManager>.Instance.WorkDirectory = Path.Combine(WebApiStandIn.DataFolder, User) + "/";
        await Db.Document($"lottolocos/{User}/lotteries/L1/bets/{bet}").SetAsync(new Dictionary<string, object>
        {
            ["K"] = k, ["M"] = m, ["T"] = t, ["lotteryId"] = "L1", ["userId"] = User,
            ["choosenNumbers"] = numbers.Select(n => new Dictionary<string, object> { ["value"] = n, ["group"] = "" }).ToArray()
        });
        await Db.Document($"lottolocos/{User}/tasks/waiting/tasks/T1").SetAsync(new Dictionary<string, object>
            { ["taskType"] = (int)type, ["status"] = 0, ["betId"] = bet, ["lotteryId"] = "L1", ["userId"] = User, ["createDate"] = 1L });
        await Db.Document($"tasks/lottolocos/waiting/{User}").SetAsync(new { id = User });
        return $"lottolocos/{User}/lotteries/L1/bets/{bet}";
    }

    [Fact]
    public async Task CoverTaskWritesTheBetFileOfTheChosenNumbers()
    {
        var bet = await QueueTaskAsync("B1", BetTaskTypes.Cover, new[] { 40, 3, 15, 8, 21, 34, 12 }, 3, 3, 2);
        ServerConfigurationStore.Apply(new ServerConfiguration { Operations = new[] { "clientes", "greedy" } });
        var customers = new SolveCustomersOperation();

        // Passa a tarefa a processing e pede a roda 7-3-3-2 ao GreeAlg; o método a resolve e acorda a tarefa.
        await customers.ExecuteAsync();
        Assert.True((await Db.Document("methods/GreeAlg/waiting-tasks/7-3-3-2").GetSnapshotAsync()).Exists);
        Assert.Equal(1, (await Db.Document("lottolocos/" + User).GetSnapshotAsync()).GetValue<int>("processingTasksCount"));
        await Db.Document("methods/GreeAlg/processing-tasks/7-3-3-2").SetAsync(new Dictionary<string, object> { ["status"] = 0 });
        await new Solver { Method = new NewGreedyAlgorithm() }.Solve("7-3-3-2", "methods/GreeAlg/processing-tasks");
        await new SolveOperation().ExecuteAsync();
        await customers.ExecuteAsync();

        var saved = await Db.Document(bet).GetSnapshotAsync();
        Assert.Equal("T1", saved.GetValue<string>("solutionFileName"));
        Assert.Equal((int)TaskStatuses.Published, saved.GetValue<int>("status"));
        Assert.Equal((int)LotteryTaskStatuses.Success, (await Db.Document(bet + "/tasks/T1").GetSnapshotAsync()).GetValue<int>("status"));
        Assert.False((await Db.Document($"tasks/lottolocos/processing/{User}").GetSnapshotAsync()).Exists);

        var cover = (await Db.Document("methods/GreeAlg/cover-solutions/7-3-3-2").GetSnapshotAsync()).GetValue<string>("file-name");
        var sorted = new[] { 3, 8, 12, 15, 21, 34, 40 };
        var expected = File.ReadAllLines(Path.Combine(WebApiStandIn.DataFolder, "storage", "covers", "GreeAlg", cover))
            .Select(line => CoverMachineBase.Decode(UInt128.Parse(line), 3))
            .Select(block => Enumerable.Range(0, 7).Where(n => ((block >> n) & 1) != 0).Select(n => sorted[n]).ToArray()).ToList();
        var file = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet + "/T1.dat";
        var page = BetFile.GetBetItemsFromFile(0, 1000, 0, file);
        Assert.Equal(expected.Count, saved.GetValue<long>("solutionCount"));
        Assert.Equal(expected, page.Select(x => x.bet).ToList());
        Assert.Equal(expected.Skip(2).Take(2), BetFile.GetBetItemsFromFile(1, 2, 0, file).Select(x => x.bet));
    }

    [Fact]
    public async Task DeleteTaskRemovesTheBetAndItsLocalFiles()
    {
        var bet = await QueueTaskAsync("B2", BetTaskTypes.Delete, new[] { 1, 2, 3 }, 3, 3, 3);
        var folder = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet;
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(folder + "/old.dat", new byte[] { 3, 1, 2, 3 });

        await new SolveCustomersOperation().ExecuteAsync();

        Assert.False((await Db.Document(bet).GetSnapshotAsync()).Exists);
        Assert.False(Directory.Exists(folder));
        Assert.Equal(0, (await Db.Collection($"lottolocos/{User}/tasks/processing/tasks").GetSnapshotAsync()).Count);
        Assert.False((await Db.Document($"tasks/lottolocos/waiting/{User}").GetSnapshotAsync()).Exists);
    }

    [Fact]
    public async Task CoverTaskOfABetWithoutAPossibleWheelEndsWithErrorAndLeavesTheQueue()
    {
        var bet = await QueueTaskAsync("B3", BetTaskTypes.Cover, new[] { 5, 6 }, 3, 3, 2);

        await new SolveCustomersOperation().ExecuteAsync();

        var task = await Db.Document(bet + "/tasks/T1").GetSnapshotAsync();
        Assert.Equal((int)LotteryTaskStatuses.Error, task.GetValue<int>("status"));
        Assert.Contains("K=3", task.GetValue<string>("stopDescription"));
        Assert.Equal((int)BetSituations.Error, (await Db.Document(bet).GetSnapshotAsync()).GetValue<int>("situation"));
        Assert.Equal(0, (await Db.Document("lottolocos/" + User).GetSnapshotAsync()).GetValue<int>("processingTasksCount"));
    }
}
