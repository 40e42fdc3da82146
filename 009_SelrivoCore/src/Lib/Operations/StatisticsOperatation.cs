/*
 * Turns a statistics request into a paged report built from a lottery's stored draw results.
 * ExecuteAsync finds waiting requests and hands each to ProcessAsync. ProcessAsync marks the
 * request Processing and opens an audit record. It loads every draw in contest order, builds the
 * delay, frequency or filter items, and writes them as numbered pages through WritePagesAsync. It
 * then sets the request to Success or Error and closes the audit. Each report yields either one
 * flat item array or none at all.
 */
using Newtonsoft.Json;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.DataModels;
using Selrivo.Lib.Tasks;
using Selrivo.Lib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Relatórios estatísticos ("estatisticas") dos resultados gravados de uma loteria.
/// Pedido (LotteryDrawnTask): config-lotteries/&lt;loteria&gt;/statistics-tasks/&lt;pedido&gt;, status Waiting;
/// reportType "delay" (último concurso de cada dezena e jocker), "frequency" (aparições nas últimas N
/// rodadas de LotteryModel.FrequencyStatistics / JockersFrequencyStatistics) ou "filter" (por concurso,
/// o campo do sorteio que data nomeia, ex. "Numbers"). Relatório em páginas de PageSize itens:
/// config-lotteries/&lt;loteria&gt;/statistics-tasks/&lt;pedido&gt;/pages/&lt;1..Pages&gt;. Os resultados:
/// config-lotteries/&lt;loteria&gt;/results/&lt;concurso&gt; (LotteryDrawn).
/// </summary>
public class StatisticsOperatation
{
    /// <summary>
    /// Items per page document, so 450 items become pages of 200, 200 and 50.
    /// </summary>
    public const int PageSize = 200;

    // Prazo até o CleanTrash (MarkExpired) descartar as páginas do relatório.
    private static readonly TimeSpan Retention = TimeSpan.FromDays(1);

    // Prefixo das chaves dos jockers, que também são números de dois dígitos.
    public const string JockerPrefix = "J";

    public void Execute()
    {
        // Blocks until every waiting request is done; a fault that escapes ProcessAsync surfaces
        // here wrapped in an AggregateException.
        ExecuteAsync().Wait();
    }

    public async Task ExecuteAsync()
    {
        var db = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        var waiting = await db.Collection("config-lotteries/*/statistics-tasks")
            .WhereEqualTo("status", (int)LotteryTaskStatuses.Waiting).GetSnapshotAsync();

        foreach (var document in waiting.Documents)
        {
            // Round-trips the document dictionary through JSON to map its fields onto
            // LotteryDrawnTask.
            var task = JsonConvert.DeserializeObject<LotteryDrawnTask>(JsonConvert.SerializeObject(document.ToDictionary()));
            // A loteria e o pedido vêm de onde o pedido foi achado (_id "<loteria>#<pedido>"), não do corpo.
            var ids = document.GetValue<string>("_id").Split('#');
            (task.lotteryId, task.id) = (ids[0], ids[1]);
            await ProcessAsync(db, task);
        }
    }

    private async Task ProcessAsync(IDatabase db, LotteryDrawnTask task)
    {
        string path = FirebasePath.BuildLotteryPath(task.lotteryId) + "/statistics-tasks/" + task.id;
        string machineId = MachineIdentifier.GetMachineId();
        long startedAt = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now);
        // A request that already carries an executionId keeps it, so the status field and the
        // audit share one id.
        task.executionId ??= TaskExecutionAudit.NewExecutionId();

        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Relatorio {task.reportType} da loteria {task.lotteryId} ({task.id})");
        // These two calls run before the try block, so an exception here is not turned into Error
        // status and stops the loop over the remaining requests.
        await db.Document(path).SetFieldsAsync(new { status = (int)LotteryTaskStatuses.Processing, task.executionId });
        await TaskExecutionAudit.StartAsync(task.executionId, "statistics", task.reportType, task.id, machineId, task.requesterUserId, task.lotteryId, null, task.data);

        try
        {
            var draws = await LoadDrawsAsync(db, task.lotteryId);

            // Both timestamps are JavaScript-style and computed once, so every page of this report
            // shares the same expiration and update time.
            long expiration = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now.Add(Retention));
            long now = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now);
            string pagesPath = path + "/pages";
            int pages;

            // Matching ignores case; a null or unknown reportType reaches the default branch and
            // its exception is caught below, ending as Error.
            switch (task.reportType?.ToLowerInvariant())
            {
                case "delay":
                    // The callback gets the page's items, the 1-based page number, the page count
                    // and the offset of its first item; page 2 of 4 gives Progress 50.
                    pages = await WritePagesAsync(db, pagesPath, Delay(draws), (items, page, count, index) => new StatisticsDelayData
                    {
                        Items = items, Progress = 100f * page / count, Pages = count, Page = page, RegisterIndex = index,
                        ExpirationDate = expiration, UpdatedAt = now, MachineId = machineId
                    });
                    break;
                case "frequency":
                    // As janelas vêm da configuração da loteria (LotteryModel), se houver.
                    var lotteryDoc = await db.Document(FirebasePath.BuildLotteryPath(task.lotteryId)).GetSnapshotAsync();
                    var lottery = lotteryDoc.Exists
                        ? JsonConvert.DeserializeObject<LotteryModel>(JsonConvert.SerializeObject(lotteryDoc.ToDictionary()))
                        : new LotteryModel();
                    pages = await WritePagesAsync(db, pagesPath, Frequency(draws, lottery), (items, page, count, index) => new StatisticsFrequencyData
                    {
                        Items = items, Progress = 100f * page / count, Pages = count, Page = page, RegisterIndex = index,
                        ExpirationDate = expiration, UpdatedAt = now, MachineId = machineId
                    });
                    break;
                case "filter":
                    // A null data value leaves key null, which matches no property, so Filter
                    // throws and the request ends as Error.
                    string key = task.data?.ToString();
                    // Filter pages carry the requested field name in Data and set no UpdatedAt.
                    pages = await WritePagesAsync(db, pagesPath, Filter(draws, key), (items, page, count, index) => new StatisticsFilterData
                    {
                        Data = key, Items = items, Progress = 100f * page / count, Pages = count, Page = page, RegisterIndex = index,
                        ExpirationDate = expiration, MachineId = machineId
                    });
                    break;
                default:
                    throw new ArgumentException("Tipo de relatorio desconhecido: " + task.reportType);
            }

            await db.Document(path).SetFieldsAsync(new { status = (int)LotteryTaskStatuses.Success });
            // The audit stores only the number of pages written.
            await TaskExecutionAudit.CompleteAsync(task.executionId, startedAt, new { pages });
        }
        catch (Exception ex)
        {
            SelrivoDebugger.Instance.LogError($"Falha no relatorio {task.reportType} da loteria {task.lotteryId} ({task.id})", ex);
            await db.Document(path).SetFieldsAsync(new { status = (int)LotteryTaskStatuses.Error });
            await TaskExecutionAudit.FailAsync(task.executionId, startedAt, ex.Message);
        }
    }

    // Sorteios da loteria em ordem de concurso, cada um com suas faixas (LotteryDrawnRange).
    private static async Task<List<(int Contest, List<LotteryDrawnRange> Ranges)>> LoadDrawsAsync(IDatabase db, string lotteryId)
    {
        // Reads the whole results collection; a document lacking "Id" or "DrawnRange" throws, and
        // the exception fails the request.
        var results = await db.Collection(FirebasePath.BuildLotteryPath(lotteryId) + "/results").GetSnapshotAsync();
        return results.Documents
            .Select(d => d.ToDictionary())
            .Select(d => (Contest: Convert.ToInt32(d["Id"]), Ranges: LotteryDrawnRange.ExtractList(d["DrawnRange"])))
            .OrderBy(d => d.Contest)
            .ToList();
    }

    // Dezenas e jockers (com JockerPrefix) de uma faixa.
    private static IEnumerable<string> Keys(LotteryDrawnRange range) =>
        Split(range.Numbers).Concat(Split(range.Jockers).Select(j => JockerPrefix + j));

    /// <summary>
    /// Empty entries are dropped and null becomes empty, so "05  12" gives ["05","12"].
    /// </summary>
    private static string[] Split(string text) =>
        (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static StatisticsDelayDataItem[] Delay(List<(int Contest, List<LotteryDrawnRange> Ranges)> draws)
    {
        // Draws arrive in ascending contest order, so later contests overwrite earlier ones and
        // each key ends with its latest contest; if "07" appears in contests 3 and 9 the item says
        // 9. Ordinal order places the "J" keys after the digit keys.
        var last = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var draw in draws)
            foreach (var key in draw.Ranges.SelectMany(Keys))
                last[key] = draw.Contest;

        return last.Select(x => new StatisticsDelayDataItem { Key = x.Key, Contest = x.Value.ToString() }).ToArray();
    }

    // Chave "<rodadas>:<dezena>" (ou "<rodadas>:J<jocker>"): aparições nos últimos <rodadas> concursos.
    // Sem janelas configuradas conta todos os concursos.
    private static StatisticsFrequencyDataItem[] Frequency(List<(int Contest, List<LotteryDrawnRange> Ranges)> draws, LotteryModel lottery)
    {
        // Only keys that appear in some draw are reported; numbers never drawn get no item.
        var all = new SortedSet<string>(draws.SelectMany(d => d.Ranges).SelectMany(Keys), StringComparer.Ordinal);
        // Each configured window is applied to the numbers only; jockers use the single
        // jockersWindow, and both fall back to the full history.
        var windows = lottery.FrequencyStatistics?.Count > 0 ? lottery.FrequencyStatistics : new List<int> { draws.Count };
        int jockersWindow = lottery.JockersFrequencyStatistics ?? draws.Count;

        var items = new List<StatisticsFrequencyDataItem>();
        foreach (int window in windows)
            items.AddRange(CountIn(draws, window, all.Where(k => !k.StartsWith(JockerPrefix))));
        items.AddRange(CountIn(draws, jockersWindow, all.Where(k => k.StartsWith(JockerPrefix))));
        return items.ToArray();
    }

    private static IEnumerable<StatisticsFrequencyDataItem> CountIn(List<(int Contest, List<LotteryDrawnRange> Ranges)> draws, int window, IEnumerable<string> keys)
    {
        // Takes the last window contests; a window larger than the history uses every draw, and a
        // window of zero or less skips all of them, so every count is 0.
        var recent = draws.Skip(Math.Max(0, draws.Count - window)).SelectMany(d => d.Ranges).SelectMany(Keys).ToList();
        // Counts every occurrence, so a key present in two ranges of one contest counts twice;
        // window 10 and number 07 give key "10:07".
        return keys.Select(k => new StatisticsFrequencyDataItem { Key = window + ":" + k, Count = recent.Count(x => x == k) });
    }

    // Por concurso (e faixa), o valor do campo do sorteio (LotteryDrawnRange) que o pedido nomeia.
    private static StatisticsFilterDataItem[] Filter(List<(int Contest, List<LotteryDrawnRange> Ranges)> draws, string key)
    {
        // The property is looked up by name ignoring case, so "numbers" selects Numbers.
        var property = typeof(LotteryDrawnRange).GetProperties()
            .FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Campo de filtro desconhecido: " + key);

        // One item per range, not per contest; a null property value becomes an empty Key through
        // the invariant-culture conversion.
        return draws.SelectMany(d => d.Ranges.Select(r => new StatisticsFilterDataItem
        {
            Key = Convert.ToString(property.GetValue(r), System.Globalization.CultureInfo.InvariantCulture), Contest = d.Contest
        })).ToArray();
    }

    // Grava os itens em páginas numeradas de 1 a Pages (ao menos uma, mesmo sem itens); devolve Pages.
    private static async Task<int> WritePagesAsync<T>(IDatabase db, string pagesPath, T[] items, Func<T[], int, int, int, object> page)
    {
        // Ceiling division with a floor of one: 0 items give 1 empty page, 400 give 2, 401 give 3.
        int count = Math.Max(1, (items.Length + PageSize - 1) / PageSize);
        for (int i = 0; i < count; i++)
        {
            var part = items.Skip(i * PageSize).Take(PageSize).ToArray();
            // Each page document is overwritten whole; the offset argument is the index of the
            // page's first item in the full array.
            await db.Document(pagesPath + "/" + (i + 1)).SetAsync(page(part, i + 1, count, i * PageSize));
        }
        return count;
    }
}
