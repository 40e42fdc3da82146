using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database;
using Selrivo.Core.DataModels;
using Selrivo.Results;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Atualização dos resultados oficiais (operação "resultados", só na máquina dona dela). Para cada
/// loteria grava cada concurso ainda não gravado em config-lotteries/&lt;id&gt;/results/&lt;concurso&gt;
/// (o LotteryDrawn) e, ao lado, o resumo config-lotteries/&lt;id&gt;/summary/results {Min, Max, Ids}.
/// Concursos que faltam entre o primeiro gravado e o último são buscados um a um. Chamado a cada 5 s;
/// consulta o serviço no máximo a cada 5 min.
/// </summary>
public class UpdateResultsOperatation
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    // Depois disso a passada não começa outra consulta: o monitor do laço espera no máximo 5 min.
    private static readonly TimeSpan Budget = TimeSpan.FromMinutes(2);
    private DateTime _next = DateTime.MinValue;
    private DateTime _deadline = DateTime.MaxValue;

    public void Execute()
    {
        if (!MachineRoles.Owns(ServerOperations.Resultados) || DateTime.Now < _next) return;
        _next = DateTime.Now.Add(Interval);
        _deadline = DateTime.Now.Add(Budget);

        foreach (var lottery in Enum.GetValues<ILottoResultUpdater.LottoTypes>())
        {
            if (DateTime.Now > _deadline) break;
            try
            {
                UpdateLottery(lottery);
            }
            catch (Exception ex)
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"ERRO atualizar resultados de {lottery}: {ex.Message}");
            }
        }
    }

    /// <summary>Grava os concursos novos de uma loteria; devolve quantos gravou.</summary>
    public int UpdateLottery(ILottoResultUpdater.LottoTypes lottery)
    {
        var updater = ILottoResultUpdater.Create(lottery);
        var last = updater.GetLastResult();
        if (last == null || last.Id == 0) return 0;

        var database = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        var root = "config-lotteries/" + updater.LotteryId;
        var summaryRef = database.Document(root + "/summary/results");
        var summary = summaryRef.GetSnapshotAsync().GetAwaiter().GetResult();
        var ids = new SortedSet<int>(summary.Exists ? summary.GetValue<string[]>("Ids").Select(int.Parse) : []);

        int stored = 0;
        void Store(LotteryDrawn draw)
        {
            database.Document(root + "/results/" + draw.Id).SetAsync(draw).GetAwaiter().GetResult();
            ids.Add(draw.Id);
            stored++;
            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Resultado {lottery} {draw.Id} gravado");
        }

        if (!ids.Contains(last.Id)) Store(last);
        for (int id = ids.Min + 1; id < last.Id && DateTime.Now < _deadline; id++)
        {
            if (ids.Contains(id)) continue;
            var draw = updater.GetResult(id.ToString());
            if (draw != null && draw.Id == id) Store(draw);
        }

        if (stored > 0)
            summaryRef.SetAsync(new LotteryDrawnSummary
            {
                Min = ids.Min.ToString(),
                Max = ids.Max.ToString(),
                Ids = ids.Select(x => x.ToString()).ToArray()
            }).GetAwaiter().GetResult();
        return stored;
    }
}
