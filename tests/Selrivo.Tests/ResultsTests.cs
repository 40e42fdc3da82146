/*
 * Checks lottery result updaters and the results operation against a stub results API.
 * ResultsApiStandIn starts the stub once per test run on a free loopback port. The stub serves a
 * temp copy of draws.json, which tests extend with AddDraw and restore with Reset. It also writes
 * the jocker configuration for lotteries 4 and 5 to the default database. Each updater case
 * compares the mapped draw with the last draw the stub serves for that lottery. The operation test
 * switches MachineRoles.OwnedOperations, so draws are stored only while Resultados is owned.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Core.Lib.Operations;
using Selrivo.Results;
using Xunit;
using LottoTypes = Selrivo.Results.ILottoResultUpdater.LottoTypes;

namespace Selrivo.Tests;

public class ResultsTests
{
    /// <summary>
    /// Indexed by the numeric LottoTypes value, with index 0 empty. Names[(int)lottery] is the
    /// stub's key for a lottery, and index 1 is megasena, matching config-lotteries/1.
    /// </summary>
    private static readonly string[] Names =
        { "", "megasena", "lotofacil", "quina", "diadesorte", "timemania", "lotomania", "duplasena", "supersete", "loteca", "maismilionaria" };

    /// <summary>
    /// numbers and jockers are the expected formatted strings for the last served draw. topHits is
    /// the Hits of the lowest sorted prize level.
    /// </summary>
    [Theory]
    [InlineData(LottoTypes.Megasena, "04 15 23 31 42 58", null, 6)]
    [InlineData(LottoTypes.Lotofacil, "01 02 04 05 07 09 10 12 14 16 18 20 22 23 25", null, 15)]
    [InlineData(LottoTypes.Quina, "07 19 33 52 80", null, 5)]
    [InlineData(LottoTypes.DiaDeSorte, "03 08 14 19 22 27 31", "3", 7)]
    [InlineData(LottoTypes.Timemania, "05 11 28 39 47 63 77", "2", 7)]
    [InlineData(LottoTypes.Lotomania, "00 03 09 12 18 24 30 37 41 45 50 56 61 67 72 78 83 88 94 99", null, 20)]
    [InlineData(LottoTypes.Duplasena, "02 11 19 27 38 45", null, 6)]
    [InlineData(LottoTypes.Supersete, "31 02 73 14 95 46 57", null, 7)]
    [InlineData(LottoTypes.Loteca, "X00 0X0 00X X00 0X0 00X X00 0X0 00X X00 0X0 00X 0X0 X00", null, 14)]
    [InlineData(LottoTypes.Milionaria, "05 12 21 33 40 48", "2 5", 0)]
    public void EachUpdaterMapsTheServedDraw(LottoTypes lottery, string numbers, string jockers, int topHits)
    {
        ResultsApiStandIn.Start();
        var served = (JObject)ResultsApiStandIn.Draws()[Names[(int)lottery]]!.Last!;
        var culture = CultureInfo.CurrentCulture;
        // pt-BR is forced while the updater runs and restored in finally, so the result does not
        // depend on the host culture.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            var draw = ILottoResultUpdater.Create(lottery).GetLastResult();

            Assert.Equal(served.Value<int>("numero"), draw.Id);
            // The served date is dd/MM/yyyy. It is read as local midnight and compared in epoch
            // milliseconds.
            var date = DateTime.ParseExact(served.Value<string>("dataApuracao"), "dd/MM/yyyy", CultureInfo.InvariantCulture);
            Assert.Equal(new DateTimeOffset(date).ToUnixTimeMilliseconds(), draw.Date);
            Assert.Equal(numbers, draw.DrawnRange[0].Numbers);
            Assert.Equal(jockers, draw.DrawnRange[0].Jockers);
            // Compares the largest accumulated amount across all drawn ranges.
            Assert.Equal(served.Value<double>("valorAcumuladoProximoConcurso"), draw.DrawnRange.Max(r => r.AccumulatedMoney));
            // Prize levels from every range are merged and sorted by Level. They are then compared
            // in order with listaRateioPremio as faixa:winners:prize strings.
            var levels = draw.DrawnRange.SelectMany(r => r.Distribution).OrderBy(d => d.Level).ToList();
            Assert.Equal(served["listaRateioPremio"]!.Select(f => $"{f["faixa"]}:{f["numeroDeGanhadores"]}:{f.Value<double>("valorPremio")}"),
                levels.Select(d => $"{d.Level}:{d.Awards}:{d.Money}"));
            Assert.Equal(topHits, levels[0].Hits);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void BetLineIsReadWithItsOwnSeparatorAndWithoutItsLabel()
    {
        ResultsApiStandIn.Start();
        var updater = ILottoResultUpdater.Create(LottoTypes.DiaDeSorte);
        var config = new LotteryNumbersConfig
        {
            Numbers = Enumerable.Range(1, 31).Select(n => new SelrivoNumber { value = n }).ToList(),
            Jockers = Enumerable.Range(1, 12).Select(n => new SelrivoJocker { key = n }).ToList()
        };
        // A semicolon-separated line with seven numbers and one jocker (7, 1) becomes eight bytes.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 3 }, updater.ConvertStringToBytes(config, "01;02;03;04;05;06;07;3", 7, 1));
        // The 1) label is skipped, and after seven numbers one jocker remains.
        Assert.Equal(1, updater.GetJokersByBet("1) 08 09 10 11 12 13 14 2", 7));
        Assert.Equal(new byte[] { 8, 9, 10, 11, 12, 13, 14, 2 }, updater.ConvertStringToBytes(config, "1) 08 09 10 11 12 13 14 2", 7, 1));
    }

    [Fact]
    public void OperationStoresEachNewDrawOnceOnTheOwnerMachine()
    {
        ResultsApiStandIn.Start();
        var database = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        // The stored draw ids for one lottery's summary, joined by spaces.
        string Ids(int lottery) => string.Join(" ", database.Document($"config-lotteries/{lottery}/summary/results")
            .GetSnapshotAsync().Result.GetValue<string[]>("Ids"));
        var owned = MachineRoles.OwnedOperations;
        try
        {
            // With no owned operations, Execute must store nothing.
            MachineRoles.OwnedOperations = Array.Empty<string>();
            new UpdateResultsOperatation().Execute();
            Assert.Equal("", Ids(1));

            MachineRoles.OwnedOperations = new[] { ServerOperations.Resultados };
            var operation = new UpdateResultsOperatation();
            operation.Execute();
            // After one owned run, each lottery from 1 to 10 holds exactly the stub's last numero.
            // It appears both in the summary Ids and as its own results document.
            for (var lottery = 1; lottery <= 10; lottery++)
            {
                var numero = ResultsApiStandIn.Draws()[Names[lottery]]!.Last!.Value<int>("numero");
                Assert.Equal(numero.ToString(), Ids(lottery));
                var stored = database.Document($"config-lotteries/{lottery}/results/{numero}").GetSnapshotAsync().Result;
                Assert.Equal(numero, stored.GetValue<int>("Id"));
            }
            // A second run finds nothing new and returns 0.
            Assert.Equal(0, operation.UpdateLottery(LottoTypes.Megasena));

            // Dois concursos novos de uma vez: o último e o que falta entre ele e o gravado.
            ResultsApiStandIn.AddDraw("megasena", 2801);
            ResultsApiStandIn.AddDraw("megasena", 2802);
            // Returns the number of draws stored. The summary then lists 2800, 2801 and 2802 in
            // ascending order.
            Assert.Equal(2, operation.UpdateLottery(LottoTypes.Megasena));
            Assert.Equal("2800 2801 2802", Ids(1));

            // Um concurso que não se lê não vira um concurso 0.
            ResultsApiStandIn.AddDraw("lotofacil", 3271, d => d["listaDezenas"] = new JArray());
            Assert.Equal(0, operation.UpdateLottery(LottoTypes.Lotofacil));
            Assert.Equal("3270", Ids(2));
        }
        finally
        {
            MachineRoles.OwnedOperations = owned;
            // Restores draws.json so later tests see only the original draws.
            ResultsApiStandIn.Reset();
        }
    }
}

/// <summary>
/// Sobe stubs/ResultsApi numa porta livre de 127.0.0.1 com uma cópia do seu draws.json, aponta
/// RenviTiaConfig:ResultsApiAddress para ele e grava no substituto da Web API as listas de jockers de
/// Dia de Sorte e Timemania (config-lotteries/4 e 5).
/// </summary>
public static class ResultsApiStandIn
{
    private static readonly Lazy<string> _root = new(Launch);
    /// <summary>
    /// One temp file per test run, shared by the stub and the tests, and deleted when the process
    /// exits.
    /// </summary>
    private static readonly string DataFile = Path.Combine(Path.GetTempPath(), "results-tests-" + Guid.NewGuid().ToString("N") + ".json");

    public static string Start() => _root.Value;

    public static JObject Draws() => JObject.Parse(File.ReadAllText(DataFile));

    /// <summary>
    /// Overwrites the temp copy with the repository's draws.json, which undoes every AddDraw.
    /// </summary>
    public static void Reset() => File.Copy(Path.Combine(WebApiStandIn.RepoRoot, "stubs", "ResultsApi", "draws.json"), DataFile, true);

    /// <summary>Acrescenta ao arquivo uma cópia do último concurso com outro número.</summary>
    public static void AddDraw(string name, int numero, Action<JObject> change = null)
    {
        // Reads the current file so added draws accumulate. The clone keeps every field of the
        // last draw except numero and whatever change edits, and it becomes the new last draw.
        var data = Draws();
        var draw = (JObject)data[name]!.Last!.DeepClone();
        draw["numero"] = numero;
        change?.Invoke(draw);
        ((JArray)data[name]!).Add(draw);
        File.WriteAllText(DataFile, data.ToString());
    }

    private static string Launch()
    {
        // Evaluated only for its side effects, before the default database is used below.
        WebApiStandIn.Root.ToString();
        var stub = Path.Combine(WebApiStandIn.RepoRoot, "stubs", "ResultsApi");
        Reset();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(stub, "bin", "Debug", "net10.0", "ResultsApi.dll"), "--urls", root, "--DataFile", DataFile },
            WorkingDirectory = stub,
            RedirectStandardOutput = true,
        });
        // Redirected output has to be read. This empty handler discards it.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); File.Delete(DataFile); } catch { } };

        using var http = new HttpClient();
        // Polls up to 100 times, 200 ms apart. Any HTTP response ends the wait, because only
        // exceptions lead to a retry.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(root + "/megasena/").Result.Dispose();
                break;
            }
            catch
            {
                Thread.Sleep(200);
            }
        }

        // Settings point the updaters at the stub only after it has answered.
        TestSettings.Load(new Dictionary<string, string> { ["RenviTiaConfig:ResultsApiAddress"] = root });
        var database = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        // Dia de Sorte configuration: four month jockers keyed 1 to 4 and seven numbers per bet.
        database.Document("config-lotteries/4").SetAsync(new
        {
            JockerList = new[] { "Janeiro", "Fevereiro", "Março", "Abril" }.Select((name, i) => new { key = (i + 1).ToString(), name, values = new string[0] }),
            NumbersByBet = new[] { new { value = 7 } }
        }).Wait();
        // Timemania configuration: two teams, the second also listing Gremio in values, and ten
        // numbers per bet.
        database.Document("config-lotteries/5").SetAsync(new
        {
            JockerList = new[] { new { key = "1", name = "ABC/RN", values = new string[0] }, new { key = "2", name = "Grêmio/RS", values = new[] { "Gremio" } } },
            NumbersByBet = new[] { new { value = 10 } }
        }).Wait();
        return root;
    }
}
