/*
 * Drives SolveCustomersOperation through the customer task types: cover, delete, check, simulate,
 * random generation and import. QueueTaskAsync writes a bet, a waiting task T1 and the user's
 * queue entry under a fresh user id, and points WorkDirectory at that user's folder, so each test
 * starts from its own data. Cover tests need several steps in order. A first customers pass moves
 * the task to processing and requests a wheel from MetLin; the test then writes the processing
 * task and runs Solver and SolveOperation; a second customers pass follows before the bet file is
 * checked. The check and simulate tests share CheckedBetAsync, which seeds a lottery, two draws
 * and a bet file and then runs one pass.
 */
using CoverProcess;
using GodNumber.CPlusPlus;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Lib.Operations;
using Selrivo.Lib.Tasks;
using Xunit;

namespace Selrivo.Tests;

public class CustomerTasksTests
{
    private static IDatabase Db => SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();

    /// <summary>
    /// Every QueueTaskAsync call sets this, and the assertions that follow read it. A second call
    /// replaces the first user's id.
    /// </summary>
    private static string User;

    // Aposta e tarefa como o cliente as grava: documento da aposta, tarefa em waiting e o usuário na fila.
    private static async Task<string> QueueTaskAsync(string bet, BetTaskTypes type, int[] numbers, int k, int m, int t,
        Dictionary<string, object> taskFields = null, string lottery = "L1", Dictionary<string, object> betFields = null)
    {
        _ = WebApiStandIn.Root;
        // Eight hex characters of a new Guid keep the users of different tests apart in the shared
        // database.
        User = "U" + Guid.NewGuid().ToString("N")[..8];
        // The trailing slash matters because file paths are built by plain concatenation of this
        // folder with the bet path.
        SingletonPattern<DatabaseManager>.Instance.WorkDirectory = Path.Combine(WebApiStandIn.DataFolder, User) + "/";
        // The fixed keys are assigned after betFields is copied, so they win over any key of the
        // same name that a caller passes. The task dictionary below follows the same rule.
        var betDoc = new Dictionary<string, object>(betFields ?? new())
        {
            ["K"] = k, ["M"] = m, ["T"] = t, ["lotteryId"] = lottery, ["userId"] = User,
            ["choosenNumbers"] = numbers.Select(n => new Dictionary<string, object> { ["value"] = n, ["group"] = "" }).ToArray()
        };
        await Db.Document($"lottolocos/{User}/lotteries/{lottery}/bets/{bet}").SetAsync(betDoc);
        var task = new Dictionary<string, object>(taskFields ?? new())
            { ["taskType"] = (int)type, ["status"] = 0, ["betId"] = bet, ["lotteryId"] = lottery, ["userId"] = User, ["createDate"] = 1L };
        await Db.Document($"lottolocos/{User}/tasks/waiting/tasks/T1").SetAsync(task);
        await Db.Document($"tasks/lottolocos/waiting/{User}").SetAsync(new { id = User });
        return $"lottolocos/{User}/lotteries/{lottery}/bets/{bet}";
    }

    [Fact]
    public async Task CoverTaskWritesTheBetFileOfTheChosenNumbers()
    {
        // Seven chosen numbers with K=3, M=3 and T=2 give the key 7-3-3-2, where the count of
        // chosen numbers is v.
        var bet = await QueueTaskAsync("B1", BetTaskTypes.Cover, new[] { 40, 3, 15, 8, 21, 34, 12 }, 3, 3, 2);
        ServerConfigurationStore.Apply(new ServerConfiguration { Operations = new[] { "clientes", "linear" } });
        var customers = new SolveCustomersOperation();

        // Passa a tarefa a processing e pede a roda 7-3-3-2 ao MetLin (o servidor dos ServerTests roda só o
        // greedy, que a pegaria); o método a resolve e acorda a tarefa.
        await customers.ExecuteAsync();
        // After one pass, the key waits under MetLin and the user's processingTasksCount counts
        // the moved task.
        Assert.True((await Db.Document("methods/MetLin/waiting-tasks/7-3-3-2").GetSnapshotAsync()).Exists);
        Assert.Equal(1, (await Db.Document("lottolocos/" + User).GetSnapshotAsync()).GetValue<int>("processingTasksCount"));
        // Solver reads its task from processing-tasks, so the document is written here before the
        // run.
        await Db.Document("methods/MetLin/processing-tasks/7-3-3-2").SetAsync(new Dictionary<string, object> { ["status"] = 0 });
        await new Solver { Method = new LinearMethod() }.Solve("7-3-3-2", "methods/MetLin/processing-tasks");
        // The order matters here: Solver publishes the cover, SolveOperation runs next, and the
        // final customers pass comes before the bet-file checks.
        await new SolveOperation().ExecuteAsync();
        await customers.ExecuteAsync();

        var saved = await Db.Document(bet).GetSnapshotAsync();
        // The bet file is named after the task id T1 and sits at WorkDirectory plus the bet path
        // plus /T1.dat.
        Assert.Equal("T1", saved.GetValue<string>("solutionFileName"));
        Assert.Equal((int)TaskStatuses.Published, saved.GetValue<int>("status"));
        Assert.Equal((int)LotteryTaskStatuses.Success, (await Db.Document(bet + "/tasks/T1").GetSnapshotAsync()).GetValue<int>("status"));
        Assert.False((await Db.Document($"tasks/lottolocos/processing/{User}").GetSnapshotAsync()).Exists);

        var cover = (await Db.Document("methods/MetLin/cover-solutions/7-3-3-2").GetSnapshotAsync()).GetValue<string>("file-name");
        // These are the chosen numbers in ascending order. Block bit n picks sorted[n], so mask
        // 0b0000111 becomes 3 8 12, and bit 6 stands for 40.
        var sorted = new[] { 3, 8, 12, 15, 21, 34, 40 };
        var expected = File.ReadAllLines(Path.Combine(WebApiStandIn.DataFolder, "storage", "covers", "MetLin", cover))
            .Select(line => CoverMachineBase.Decode(UInt128.Parse(line), 3))
            .Select(block => Enumerable.Range(0, 7).Where(n => ((block >> n) & 1) != 0).Select(n => sorted[n]).ToArray()).ToList();
        var file = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet + "/T1.dat";
        // Arguments 0 and 1000 read the first page of up to 1000 items. The later call with 1 and
        // 2 reads the second page of two, which is items 2 and 3 and matches Skip(2).Take(2).
        var page = BetFile.GetBetItemsFromFile(0, 1000, 0, file);
        // solutionCount equals the number of cover blocks, one bet line per block.
        Assert.Equal(expected.Count, saved.GetValue<long>("solutionCount"));
        Assert.Equal(expected, page.Select(x => x.bet).ToList());
        Assert.Equal(expected.Skip(2).Take(2), BetFile.GetBetItemsFromFile(1, 2, 0, file).Select(x => x.bet));
    }

    [Fact]
    public async Task CoverTasksOfTwoUsersWithTheSameTaskIdForOneNewKeyBothWriteTheirBetFiles()
    {
        // Both bets are B8 with task T1 under different users. Both have eight numbers, so both
        // ask for the same new key 8-3-3-2.
        var first = await QueueTaskAsync("B8", BetTaskTypes.Cover, new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 3, 3, 2);
        var second = await QueueTaskAsync("B8", BetTaskTypes.Cover, new[] { 11, 12, 13, 14, 15, 16, 17, 18 }, 3, 3, 2);
        ServerConfigurationStore.Apply(new ServerConfiguration { Operations = new[] { "clientes", "linear" } });
        var customers = new SolveCustomersOperation();

        // As duas tarefas T1 pedem a mesma roda nova; cada uma fica com o seu dependente e é acordada.
        await customers.ExecuteAsync();
        // One processing task and one Solver run serve both requests for the key.
        await Db.Document("methods/MetLin/processing-tasks/8-3-3-2").SetAsync(new Dictionary<string, object> { ["status"] = 0 });
        await new Solver { Method = new LinearMethod() }.Solve("8-3-3-2", "methods/MetLin/processing-tasks");
        await new SolveOperation().ExecuteAsync();
        await customers.ExecuteAsync();

        // Each bet's task must reach Success and get its own T1.dat, so equal bet and task ids
        // must not make one dependency hide the other.
        foreach (var bet in new[] { first, second })
        {
            Assert.Equal((int)LotteryTaskStatuses.Success, (await Db.Document(bet + "/tasks/T1").GetSnapshotAsync()).GetValue<int>("status"));
            Assert.True(File.Exists(SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet + "/T1.dat"));
        }
    }

    [Fact]
    public async Task DeleteTaskRemovesTheBetAndItsLocalFiles()
    {
        var bet = await QueueTaskAsync("B2", BetTaskTypes.Delete, new[] { 1, 2, 3 }, 3, 3, 3);
        var folder = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet;
        // A local folder holding a file lets the test see the delete remove the directory itself,
        // not only the document.
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(folder + "/old.dat", new byte[] { 3, 1, 2, 3 });

        await new SolveCustomersOperation().ExecuteAsync();

        Assert.False((await Db.Document(bet).GetSnapshotAsync()).Exists);
        Assert.False(Directory.Exists(folder));
        // Zero processing tasks and no waiting entry show that the delete finished in one pass
        // without leaving the user queued.
        Assert.Equal(0, (await Db.Collection($"lottolocos/{User}/tasks/processing/tasks").GetSnapshotAsync()).Count);
        Assert.False((await Db.Document($"tasks/lottolocos/waiting/{User}").GetSnapshotAsync()).Exists);
    }

    [Fact]
    public async Task CoverTaskOfABetWithoutAPossibleWheelEndsWithErrorAndLeavesTheQueue()
    {
        // Two numbers cannot form a block of K=3, so no wheel exists for this bet.
        var bet = await QueueTaskAsync("B3", BetTaskTypes.Cover, new[] { 5, 6 }, 3, 3, 2);

        await new SolveCustomersOperation().ExecuteAsync();

        var task = await Db.Document(bet + "/tasks/T1").GetSnapshotAsync();
        Assert.Equal((int)LotteryTaskStatuses.Error, task.GetValue<int>("status"));
        // The stop description names the failing parameter as K=3.
        Assert.Contains("K=3", task.GetValue<string>("stopDescription"));
        Assert.Equal((int)BetSituations.Error, (await Db.Document(bet).GetSnapshotAsync()).GetValue<int>("situation"));
        // processingTasksCount back at 0 shows that the failed task is no longer counted as
        // processing.
        Assert.Equal(0, (await Db.Document("lottolocos/" + User).GetSnapshotAsync()).GetValue<int>("processingTasksCount"));
    }

    // Aposta com arquivo (linhas de 3 números), loteria com faixas 3 e 2 acertos e os concursos 100 e 101 gravados.
    private static async Task<string> CheckedBetAsync(BetTaskTypes type, object data)
    {
        // A fresh lottery id on every call keeps the results and summaries of other tests apart.
        var lottery = "L" + Guid.NewGuid().ToString("N")[..8];
        // Seeds one award group, with Index 1 and the awards list 3 and 2.
        await Db.Document("config-lotteries/" + lottery).SetAsync(new Dictionary<string, object>
            { ["AwardParams"] = new[] { new Dictionary<string, object> { ["Index"] = 1, ["Awards"] = new[] { 3, 2 } } } });
        foreach (var (id, numbers) in new[] { (100, "01 02 03 10 11 12"), (101, "05 06 07 20 21 22") })
        {
            var draw = new LotteryDrawn { Id = id, Date = id };
            draw.DrawnRange.Add(new LotteryDrawnRange { Numbers = numbers });
            await Db.Document($"config-lotteries/{lottery}/results/{id}").SetAsync(draw);
        }
        // Min, Max and Ids are given as strings, although the draws were stored with int ids.
        await Db.Document($"config-lotteries/{lottery}/summary/results").SetAsync(new LotteryDrawnSummary { Min = "100", Max = "101", Ids = new[] { "100", "101" } });
        // solutionFileName F points the task at F.dat, and BetDate 5 becomes the version segment
        // of the result paths checked by the callers.
        var bet = await QueueTaskAsync("B4", type, new[] { 1, 2, 3 }, 3, 3, 3, new() { ["data"] = data }, lottery,
            new() { ["solutionFileName"] = "F", ["BetDate"] = 5L });
        var file = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet + "/F.dat";
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, new byte[] { (byte)'x', 0, 3, 1, 2, 3, 1, 2, 4, 5, 6, 7, 1, 5, 9 });
        await new SolveCustomersOperation().ExecuteAsync();
        // Both callers rely on this single pass ending with Success before they read any results.
        Assert.Equal((int)LotteryTaskStatuses.Success, (await Db.Document(bet + "/tasks/T1").GetSnapshotAsync()).GetValue<int>("status"));
        return bet;
    }

    /// <summary>
    /// Joins each level as Level:Count separated by spaces. For example, 1:1 2:1 means one line at
    /// level 1 and one line at level 2.
    /// </summary>
    private static string Levels(IDocumentSnapshot result) =>
        string.Join(" ", ((object[])result.ToDictionary()["Levels"]).Cast<IDictionary<string, object>>().Select(l => $"{l["Level"]}:{l["Count"]}"));

    [Fact]
    public async Task CheckTaskStoresTheWinningLinesPerLevelUnderTheBetVersion()
    {
        var bet = await CheckedBetAsync(BetTaskTypes.Check, "100");

        // The result sits under version/5, taken from BetDate, and under draw 100, taken from the
        // task data.
        Assert.Equal("1:1 2:1", Levels(await Db.Document(bet + "/version/5/checks/100").GetSnapshotAsync()));
    }

    [Fact]
    public async Task SimulateTaskAddsUpTheStoredDrawsOfItsRange()
    {
        // Both stored draws, 100 and 101, are counted, so start and end bound the range
        // inclusively.
        var bet = await CheckedBetAsync(BetTaskTypes.Simulate, new Dictionary<string, object> { ["start"] = 100, ["end"] = 101 });

        var result = await Db.Document(bet + "/version/5/simulations/100-101").GetSnapshotAsync();
        Assert.Equal(2, result.GetValue<int>("Draws"));
        // Counts add up across the two draws: level 1 totals 2 and level 2 totals 1.
        Assert.Equal("1:2 2:1", Levels(result));
    }

    [Fact]
    public async Task RandomGenerateBetsTaskWritesDistinctLinesOfTheChosenNumbers()
    {
        // maxGenerateBets asks for ten lines out of the C(8,3)=56 possible triples.
        var bet = await QueueTaskAsync("B5", BetTaskTypes.RandomGenerateBets, new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 3, 3, 3, new() { ["maxGenerateBets"] = 10L });

        await new SolveCustomersOperation().ExecuteAsync();

        Assert.Equal(10, (await Db.Document(bet).GetSnapshotAsync()).GetValue<long>("solutionCount"));
        var lines = BetFile.GetBetItemsFromFile(0, 100, 0, SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet + "/T1.dat");
        // Joining each line into a string lets Distinct compare lines by value.
        Assert.Equal(10, lines.Select(x => string.Join(" ", x.bet)).Distinct().Count());
        // Each line must hold three numbers from 1 to 8 in ascending order.
        Assert.All(lines, x => Assert.True(x.bet.Length == 3 && x.bet.All(n => n >= 1 && n <= 8) && x.bet.SequenceEqual(x.bet.Order())));
    }

    [Fact]
    public async Task ImportBetsTaskConvertsTheTextLinesIntoTheBetFile()
    {
        // Lottery 1 is configured because the task below uses lottery id 1. Its number
        // descriptions are two-digit, zero-padded, from 01 to 60.
        await Db.Document("config-lotteries/1").SetAsync(new Dictionary<string, object>
        {
            ["NumberList"] = Enumerable.Range(1, 60).Select(n => new Dictionary<string, object> { ["value"] = n, ["description"] = n.ToString("D2") }).ToArray(),
            ["JockerList"] = Array.Empty<object>(),
            ["NumbersByBet"] = new[] { new Dictionary<string, object> { ["value"] = 6 }, new Dictionary<string, object> { ["value"] = 7 } }
        });
        // No numbers are chosen and M and T are 0. The data holds two lines, one separated by
        // spaces and one by semicolons.
        var bet = await QueueTaskAsync("B6", BetTaskTypes.ImportBets, Array.Empty<int>(), 6, 0, 0,
            new() { ["data"] = "04 15 23 31 42 58\n01;02;03;04;05;06\n" }, "1");

        await new SolveCustomersOperation().ExecuteAsync();

        var lines = BetFile.GetBetItemsFromFile(0, 100, 0, SingletonPattern<DatabaseManager>.Instance.WorkDirectory + bet + "/T1.dat");
        // Both separators must give the same kind of line, with leading zeros gone, so 04 is read
        // as 4.
        Assert.Equal(new[] { "4 15 23 31 42 58", "1 2 3 4 5 6" }, lines.Select(x => string.Join(" ", x.bet)));
    }
}
