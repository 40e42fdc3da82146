/*
 * Seeds a new lottery with three draws in the shared database, writes a statistics request under
 * its statistics-tasks collection, runs StatisticsOperatation once, then reads back the request
 * status and its first result page. Each test calls LotteryWithDrawsAsync first. Besides writing
 * the lottery, it reads WebApiStandIn.Root, which starts the stubs/WebApi server and sets up the
 * connection before the database is used. RunAsync turns the page document into the typed report
 * by serialising its dictionary to JSON and deserialising it as T.
 */
using Newtonsoft.Json;
using Selrivo.Core.Commom;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.DataModels;
using Selrivo.Core.Lib.Operations;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// StatisticsOperatation contra o substituto da Web API: sorteios gravados em
/// config-lotteries/&lt;loteria&gt;/results/&lt;concurso&gt;, pedidos em .../statistics-tasks.
/// </summary>
public class StatisticsTests
{
    private static async Task<(IDatabase Db, string Lottery)> LotteryWithDrawsAsync()
    {
        _ = WebApiStandIn.Root;
        var db = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        // A random eight-character suffix gives each test its own lottery tree, so documents left
        // by earlier tests in the shared storage never mix into the reports.
        var lottery = "L" + Guid.NewGuid().ToString("N")[..8];
        // These values set the report windows the frequency test expects: counts over the last 2
        // and last 3 contests, and jocker counts over the last 2.
        await db.Document("config-lotteries/" + lottery).SetAsync(new { Id = lottery, FrequencyStatistics = new[] { 2, 3 }, JockersFrequencyStatistics = 2 });
        // Gravados fora de ordem: os relatórios seguem o número do concurso.
        foreach (var (id, numbers, jockers) in new[] { (3, "03 04 05", "05"), (1, "01 02 03", "05"), (2, "02 03 04", "06") })
        {
            var draw = new LotteryDrawn { Id = id, Date = 1734134400000 + id };
            draw.DrawnRange.Add(new LotteryDrawnRange { Numbers = numbers, Jockers = jockers });
            await db.Document($"config-lotteries/{lottery}/results/{id}").SetAsync(draw);
        }
        return (db, lottery);
    }

    private static async Task<T> RunAsync<T>(IDatabase db, string lottery, string reportType, object data, int status = 10)
    {
        var request = $"config-lotteries/{lottery}/statistics-tasks/{reportType}";
        // Status 0 marks the request as pending, and the operation picks it up from there.
        await db.Document(request).SetAsync(new { lotteryId = lottery, status = 0, reportType, data, requesterUserId = "u1" });
        await new StatisticsOperatation().ExecuteAsync();
        // The run must leave the request at the expected status, 10 unless a caller passes
        // another, before pages/1 is read.
        Assert.Equal(status, (await db.Document(request).GetSnapshotAsync()).GetValue<int>("status"));
        var page = await db.Document(request + "/pages/1").GetSnapshotAsync();
        // When no page was written, the round trip yields null, which the unknown-field test
        // relies on.
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(page.ToDictionary()));
    }

    [Fact]
    public async Task DelayFrequencyAndFilterReportsFollowTheStoredDraws()
    {
        var (db, lottery) = await LotteryWithDrawsAsync();

        var delay = await RunAsync<StatisticsDelayData>(db, lottery, "delay", null);
        // Each key reports the last contest it appeared in: 01 only in contest 1, 02 last in
        // contest 2, and 03, 04, 05 and J05 in contest 3. J06 appears only in contest 2.
        Assert.Equal("01=1 02=2 03=3 04=3 05=3 J05=3 J06=2", string.Join(" ", delay.Items.Select(x => x.Key + "=" + x.Contest)));
        Assert.Equal((1, 1, 0, 100f), (delay.Pages, delay.Page, delay.RegisterIndex, delay.Progress));
        Assert.True(delay.ExpirationDate > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        var frequency = await RunAsync<StatisticsFrequencyData>(db, lottery, "frequency", null);
        // Window 2 covers contests 2 and 3 only, so 01 scores 0 and 03 scores 2. Window 3 covers
        // all draws, so 03 scores 3. Jockers use window 2, giving J05 one hit from contest 3 and
        // J06 one from contest 2.
        Assert.Equal("2:01=0 2:02=1 2:03=2 2:04=2 2:05=1 3:01=1 3:02=2 3:03=3 3:04=2 3:05=1 2:J05=1 2:J06=1",
            string.Join(" ", frequency.Items.Select(x => x.Key + "=" + x.Count)));

        // The data value names the draw field to list.
        var filter = await RunAsync<StatisticsFilterData>(db, lottery, "filter", "Jockers");
        // Each contest is paired with its Jockers string, in contest order.
        Assert.Equal("1=05 2=06 3=05", string.Join(" ", filter.Items.Select(x => x.Contest + "=" + x.Key)));
    }

    [Fact]
    public async Task RequestWithoutLotteryIdIsAnsweredWhereItWasFound()
    {
        var (db, lottery) = await LotteryWithDrawsAsync();
        var request = $"config-lotteries/{lottery}/statistics-tasks/semLoteria";
        // The request has no lotteryId. The test expects it answered at this same path, under the
        // lottery whose collection holds it.
        await db.Document(request).SetAsync(new { status = 0, reportType = "delay" });

        await new StatisticsOperatation().ExecuteAsync();

        Assert.Equal(10, (await db.Document(request).GetSnapshotAsync()).GetValue<int>("status"));
        Assert.True((await db.Document(request + "/pages/1").GetSnapshotAsync()).Exists);
    }

    [Fact]
    public async Task UnknownFilterFieldEndsTheRequestWithError()
    {
        var (db, lottery) = await LotteryWithDrawsAsync();

        // An unrecognised field name must leave the request at status 99 with no page written, so
        // the result is null.
        var page = await RunAsync<StatisticsFilterData>(db, lottery, "filter", "Soma", status: 99);
        Assert.Null(page);
    }
}
