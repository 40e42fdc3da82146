/*
 * Runs the bet-line tasks of a customer bet: checking one draw, simulating a range of stored
 * draws, generating random lines and importing lines from text. Check and Simulate read the bet's
 * lines in pages through BetLines. AwardLevels then tallies, per prize tier, how many lines hit
 * each draw, and the tally is written under the bet's current version path. RandomBetsAsync and
 * ImportBetsAsync build BetItem lists and hand them to WriteBetFileAsync, which replaces the bet's
 * file. Missing lottery data or input raises InvalidOperationException, which CarryOutAsync turns
 * into an error status for the task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Lib.Utils;
using Selrivo.Results;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Tarefas que trabalham sobre as linhas da aposta: conferir um concurso, simular os concursos gravados
/// (config-lotteries/&lt;loteria&gt;/results/&lt;concurso&gt;), gerar apostas aleatórias e importar apostas em texto.
/// Conferências e simulações ficam sob a versão corrente da aposta: &lt;aposta&gt;/version/&lt;BetDate&gt;/checks/&lt;concurso&gt;
/// e .../simulations/&lt;início&gt;-&lt;fim&gt;, com a contagem de linhas premiadas por faixa (AwardParams da loteria).
/// </summary>
public partial class SolveCustomersOperation
{
    /// <summary>
    /// Page size for BetLines. A page shorter than this ends the read, so a file whose line count
    /// is a multiple of it costs one more page read.
    /// </summary>
    private const int PageLen = 10000;

    /// <summary>
    /// task.data holds the draw id, and the draw document must exist. Each line is scored against
    /// every drawn range of that draw. The result is keyed by the draw id, so checking the same
    /// draw again overwrites the earlier result.
    /// </summary>
    private static async Task CheckAsync(string userId, LotteryTask task, BetModel bet, string betPath)
    {
        string drawId = task.data?.ToString();
        var draw = await Database.Document($"config-lotteries/{task.lotteryId}/results/{drawId}").GetSnapshotAsync();
        if (!draw.Exists) throw new InvalidOperationException($"Concurso {drawId} não encontrado");
        var levels = new AwardLevels(await AwardParamsAsync(task.lotteryId));
        levels.Count(BetLines(userId, task, bet), LotteryDrawnRange.ExtractList(draw.ToDictionary()["DrawnRange"]));
        // The draw's Date is stored next to the tallies so the check keeps the date of the draw it
        // was made against.
        await Database.Document($"{VersionPath(betPath, bet)}/checks/{drawId}").SetAsync(new Dictionary<string, object>
        {
            ["drawId"] = drawId,
            ["Date"] = draw.GetValue<long>("Date"),
            ["Levels"] = levels.ToList()
        });
    }

    // data = {start, end} (concursos); sem eles, todos os concursos gravados.
    private static async Task SimulateAsync(string userId, LotteryTask task, BetModel bet, string betPath, string taskPath)
    {
        // Either bound may be missing from data. A missing bound falls back to the summary's Min
        // or Max, and to 0 when that string is empty or absent.
        var range = task.data as JObject;
        var summary = await Database.Document($"config-lotteries/{task.lotteryId}/summary/results").GetSnapshotAsync();
        // Example: with no data and Min "1200", start is 1200. With Min empty, start is 0 and
        // every stored id up to end is taken.
        int start = range?.Value<int?>("start") ?? int.Parse(summary.GetValue<string>("Min") is { Length: > 0 } min ? min : "0");
        int end = range?.Value<int?>("end") ?? int.Parse(summary.GetValue<string>("Max") is { Length: > 0 } max ? max : "0");
        // Ids are stored as strings and parsed as integers, so a non-numeric id makes int.Parse
        // throw and fails the task. They are filtered to the inclusive range and sorted so
        // progress runs in draw order.
        var ids = summary.GetValue<string[]>("Ids").Select(int.Parse).Where(x => x >= start && x <= end).OrderBy(x => x).ToList();
        if (ids.Count == 0) throw new InvalidOperationException($"Nenhum concurso gravado entre {start} e {end}");

        var levels = new AwardLevels(await AwardParamsAsync(task.lotteryId));
        // The lines are materialized once because they are scored again for every draw, while
        // BetLines itself reads the file lazily.
        var lines = BetLines(userId, task, bet).ToList();
        for (int i = 0; i < ids.Count; i++)
        {
            var draw = await Database.Document($"config-lotteries/{task.lotteryId}/results/{ids[i]}").GetSnapshotAsync();
            // A listed id whose document is missing adds nothing to the tallies but is still
            // counted in Draws.
            if (draw.Exists) levels.Count(lines, LotteryDrawnRange.ExtractList(draw.ToDictionary()["DrawnRange"]));
            // Progress is written after the 50th, 100th and so on draw (i = 49 gives currentStep
            // 50), so a run of fewer than 50 draws writes none.
            if (i % 50 == 49) await Database.Document(taskPath).SetFieldsAsync(new { currentStep = i + 1, totalSteps = ids.Count });
        }
        // The document is keyed by start-end, so a later simulation of the same range replaces
        // this one.
        await Database.Document($"{VersionPath(betPath, bet)}/simulations/{start}-{end}").SetAsync(new Dictionary<string, object>
        {
            ["start"] = start,
            ["end"] = end,
            ["Draws"] = ids.Count,
            ["Levels"] = levels.ToList()
        });
    }

    // Linhas distintas de K números (dos escolhidos, ou de toda a loteria) e jockersK coringas dos escolhidos:
    // maxGenerateBets linhas, no máximo stopGenerateBets quando dado.
    private static async Task RandomBetsAsync(string userId, LotteryTask task, BetModel bet)
    {
        // The distinct chosen values form the pool. A missing or empty choice falls back to every
        // number of the lottery.
        var numbers = bet.choosenNumbers?.Select(x => x.value).Distinct().ToList() ?? new List<int>();
        if (numbers.Count == 0)
            numbers = (await LotteryNumbersAsync(task.lotteryId)).Numbers.Select(x => x.value).ToList();
        // Joker text is split on space, comma or semicolon, and a non-integer token makes
        // int.Parse throw.
        var jockers = (bet.choosenJockers ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Distinct().ToList();
        // jk is capped at the number of distinct jokers, so asking for more jokers than were
        // chosen uses all of them.
        int k = bet.K ?? 0, jk = Math.Min(bet.jockersK ?? 0, jockers.Count);
        if (k < 1 || k > numbers.Count) throw new InvalidOperationException($"Aposta com K={k} e {numbers.Count} números");

        // stopGenerateBets lowers maxGenerateBets only when it is positive.
        long count = task.stopGenerateBets > 0 ? Math.Min(task.maxGenerateBets, task.stopGenerateBets) : task.maxGenerateBets;
        // possible is C(numbers, k) times C(jockers, jk), computed in double with the product
        // formula. Example: 6 numbers and k = 2 give 1·6/1 = 6, then 6·5/2 = 15.
        double possible = Enumerable.Range(0, k).Aggregate(1.0, (c, i) => c * (numbers.Count - i) / (i + 1)) * Enumerable.Range(0, jk).Aggregate(1.0, (c, i) => c * (jockers.Count - i) / (i + 1));
        // Capping at the number of distinct lines keeps the duplicate-rejecting loop below from
        // asking for more lines than can exist.
        count = (long)Math.Min(count, Math.Round(possible));
        if (count < 1) throw new InvalidOperationException("Nenhuma aposta a gerar (maxGenerateBets)");

        var seen = new HashSet<string>();
        var items = new List<BetItem>();
        while (items.Count < count)
        {
            // Each line is a random k-subset (ordered by random keys, first k taken), then sorted
            // ascending; the jokers are picked the same way.
            var item = new BetItem
            {
                bet = numbers.OrderBy(_ => Random.Shared.Next()).Take(k).OrderBy(x => x).ToArray(),
                jockers = jockers.OrderBy(_ => Random.Shared.Next()).Take(jk).OrderBy(x => x).ToArray()
            };
            // The text key of numbers plus jokers rejects repeats, so as count nears possible the
            // loop may draw many times before it finds a new line.
            if (seen.Add(string.Join(" ", item.bet) + "|" + string.Join(" ", item.jockers))) items.Add(item);
        }
        await WriteBetFileAsync(userId, task, bet, items, k, jk);
    }

    // data = texto, uma aposta por linha (números e coringas), convertida pelos auxiliares da loteria no 007.
    private static async Task ImportBetsAsync(string userId, LotteryTask task, BetModel bet)
    {
        // lotteryId must parse as an integer that is cast to LottoTypes. A null updater for that
        // type fails the task.
        var updater = ILottoResultUpdater.Create((ILottoResultUpdater.LottoTypes)int.Parse(task.lotteryId))
            ?? throw new InvalidOperationException($"Loteria {task.lotteryId} sem importação de apostas");
        var config = await LotteryNumbersAsync(task.lotteryId);
        // Text is split on '\n' only, and lines that are blank after trimming are dropped.
        var lines = (task.data?.ToString() ?? "").Split('\n').Where(x => x.Trim() != "").ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Nenhuma aposta a importar");

        int numbersByBet = bet.K ?? 0;
        // With K set, the joker count is asked of the updater for the first line, and a negative
        // answer becomes 0. Without K, the updater's default JockersByBet is used.
        int jockersByBet = numbersByBet > 0 ? Math.Max(updater.GetJokersByBet(lines[0], numbersByBet), 0) : updater.JockersByBet;
        var items = new List<BetItem>();
        foreach (var line in lines)
        {
            var bytes = updater.ConvertStringToBytes(config, line, numbersByBet, jockersByBet);
            // A line the converter rejects by returning null is skipped without error.
            if (bytes == null) continue;
            // Sem K na aposta, a primeira linha válida fixa o tamanho (o conversor completa ou corta as outras).
            if (numbersByBet == 0) numbersByBet = bytes.Length - jockersByBet;
            // This is recomputed for every accepted line, so the joker count passed to
            // WriteBetFileAsync is the one from the last valid line.
            jockersByBet = bytes.Length - numbersByBet;
            // The first numbersByBet bytes are the numbers and the remaining bytes are jokers.
            items.Add(new BetItem { bet = bytes.Take(numbersByBet).Select(x => (int)x).ToArray(), jockers = bytes.Skip(numbersByBet).Select(x => (int)x).ToArray() });
        }
        if (items.Count == 0) throw new InvalidOperationException("Nenhuma linha válida para esta loteria");
        await WriteBetFileAsync(userId, task, bet, items, numbersByBet, jockersByBet);
    }

    /// <summary>
    /// Lazily yields the lines of the bet's current solution file, page by page. As an iterator, it
    /// throws only on first enumeration when the bet has no file name or the name does not resolve.
    /// </summary>
    private static IEnumerable<BetItem> BetLines(string userId, LotteryTask task, BetModel bet)
    {
        string file = string.IsNullOrEmpty(bet.solutionFileName) ? null : BetFileStore.ResolveBetFile(userId, task.lotteryId, task.betId, bet.solutionFileName);
        if (file == null) throw new InvalidOperationException("Aposta sem arquivo de apostas");
        for (int page = 0; ; page++)
        {
            var items = BetFile.GetBetItemsFromFile(page, PageLen, 0, file);
            foreach (var item in items) yield return item;
            if (items.Count < PageLen) yield break;
        }
    }

    /// <summary>
    /// The AwardParams value is round-tripped through JSON to turn the stored shape into AwardParam
    /// objects. A missing or empty list fails the task, so AwardLevels always gets at least one
    /// parameter.
    /// </summary>
    private static async Task<List<AwardParam>> AwardParamsAsync(string lotteryId)
    {
        var lottery = (await Database.Document(FirebasePath.BuildLotteryPath(lotteryId)).GetSnapshotAsync()).ToDictionary();
        var awards = lottery != null && lottery.TryGetValue("AwardParams", out var value)
            ? JsonConvert.DeserializeObject<List<AwardParam>>(JsonConvert.SerializeObject(value)) : null;
        if (awards == null || awards.Count == 0) throw new InvalidOperationException($"Loteria {lotteryId} sem faixas de premiação (AwardParams)");
        return awards;
    }

    /// <summary>
    /// A missing NumberList or JockerList serializes to null, deserializes to null and becomes an
    /// empty list. A missing lottery document fails instead.
    /// </summary>
    private static async Task<LotteryNumbersConfig> LotteryNumbersAsync(string lotteryId)
    {
        var lottery = (await Database.Document(FirebasePath.BuildLotteryPath(lotteryId)).GetSnapshotAsync()).ToDictionary()
            ?? throw new InvalidOperationException($"Loteria {lotteryId} não encontrada");
        return new LotteryNumbersConfig
        {
            Numbers = JsonConvert.DeserializeObject<List<Core.DataModels.SelrivoNumber>>(JsonConvert.SerializeObject(lottery.TryGetValue("NumberList", out var n) ? n : null)) ?? new(),
            Jockers = JsonConvert.DeserializeObject<List<SelrivoJocker>>(JsonConvert.SerializeObject(lottery.TryGetValue("JockerList", out var j) ? j : null)) ?? new()
        };
    }

    /// <summary>
    /// Linhas premiadas por faixa. A faixa vem dos AwardLevelParams (acertos de números e de coringas) do AwardParam
    /// do mesmo Index do sorteio; sem eles, cada quantidade de acertos em Awards é uma faixa, a 1 a de mais acertos.
    /// </summary>
    private class AwardLevels
    {
        private readonly List<AwardParam> _awards;
        /// <summary>
        /// Tally keyed by drawn range Index and tier Level. Only levels above 0 are stored, and
        /// counts add up across every Count call, which is how SimulateAsync sums over its draws.
        /// </summary>
        private readonly Dictionary<(int Index, int Level), long> _counts = new();

        public AwardLevels(List<AwardParam> awards) => _awards = awards;

        public void Count(IEnumerable<BetItem> lines, List<LotteryDrawnRange> ranges)
        {
            // The drawn numbers and jokers of each range are parsed once into sets. The range
            // Index selects the AwardParam that judges it.
            var drawn = ranges.Select(r => (r.Index, Numbers: Ints(r.Numbers), Jockers: Ints(r.Jockers))).ToList();
            foreach (var line in lines)
                foreach (var (index, numbers, jockers) in drawn)
                {
                    // The hit count is how many of the line's numbers are in the drawn set; jokers
                    // are counted the same way.
                    int level = Level(Param(index), line.bet.Count(numbers.Contains), line.jockers.Count(jockers.Contains));
                    if (level > 0) _counts[(index, level)] = _counts.GetValueOrDefault((index, level)) + 1;
                }
        }

        /// <summary>
        /// Lists every level of every award parameter, including levels with a zero count, so the
        /// stored result shows each tier.
        /// </summary>
        public List<Dictionary<string, object>> ToList() =>
            _awards.SelectMany(p => Levels(p).Select(l => new Dictionary<string, object>
            {
                ["Index"] = p.Index, ["Level"] = l.Level, ["Description"] = l.Description ?? "", ["Count"] = _counts.GetValueOrDefault((p.Index, l.Level))
            })).ToList();

        /// <summary>
        /// An Index with no matching parameter falls back to the first one, which AwardParamsAsync
        /// guarantees exists.
        /// </summary>
        private AwardParam Param(int index) => _awards.FirstOrDefault(a => a.Index == index) ?? _awards[0];

        /// <summary>
        /// The first level, in list order, wins when its NumberAwards contains the hit count and
        /// its JockerAwards is empty or contains the joker hits. No match gives 0, meaning no
        /// prize.
        /// </summary>
        private static int Level(AwardParam param, int hits, int jockerHits) =>
            Levels(param).FirstOrDefault(l => l.NumberAwards?.Contains(hits) == true
                && (l.JockerAwards == null || l.JockerAwards.Count == 0 || l.JockerAwards.Contains(jockerHits)))?.Level ?? 0;

        /// <summary>
        /// Example of the fallback: Awards [13, 15, 14] become level 1 for 15 hits, level 2 for 14
        /// and level 3 for 13; 12 hits matches none and gives 0.
        /// </summary>
        private static List<AwardLevelParam> Levels(AwardParam param) =>
            param.AwardLevelParams is { Count: > 0 } levels ? levels
                : (param.Awards ?? new List<int>()).OrderByDescending(x => x)
                    .Select((hits, i) => new AwardLevelParam { Level = i + 1, NumberAwards = new List<int> { hits }, Description = $"{hits} acertos" }).ToList();

        /// <summary>
        /// Tokens that are not integers become -1 and are dropped.
        /// </summary>
        private static HashSet<int> Ints(string text) =>
            (text ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, out int n) ? n : -1).Where(n => n >= 0).ToHashSet();
    }
}
