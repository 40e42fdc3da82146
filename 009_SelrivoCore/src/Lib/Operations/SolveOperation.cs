using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Tasks;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Junção dos métodos ("join method"): um pedido de desdobramento de uma tarefa de cliente vai a vários
/// métodos, cada um com o dependente &lt;aposta&gt;/methods/&lt;M&gt;/tasks/&lt;tarefa&gt;. O CoverProcess de cada
/// método grava ali o andamento e, ao fim, acorda a tarefa (status 0). Quando todos os métodos pedidos
/// terminaram, escolhe o de menor custo publicado, marca a aposta (dona dos dependentes) como publicada e
/// passa a tarefa a Saving, com o método escolhido em coverMethod; o SolveCustomersOperation grava o arquivo.
/// </summary>
public class SolveOperation
{
    private static IDatabase Database => SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();

    public void Execute()
    {
        ExecuteAsync().GetAwaiter().GetResult();
    }

    public async Task ExecuteAsync()
    {
        string machineId = MachineIdentifier.GetMachineId();
        foreach (var user in (await Database.Collection("tasks/lottolocos/processing").GetSnapshotAsync()).Documents.ToList())
        {
            string path = $"lottolocos/{user.Id}/tasks/processing/tasks";
            foreach (var doc in (await Database.Collection(path).GetSnapshotAsync()).Documents.ToList())
            {
                var taskType = (BetTaskTypes)doc.GetValue<int>("taskType");
                if (doc.GetValue<int>("status") != (int)LotteryTaskStatuses.Waiting || doc.GetValue<string>("machineId") != machineId) continue;
                if (taskType != BetTaskTypes.Cover && taskType != BetTaskTypes.ImportCover) continue;
                await JoinAsync(path + "/" + doc.Id, FirebasePath.BuildBetPath(user.Id, doc.GetValue<string>("lotteryId"), doc.GetValue<string>("betId")), doc.Id);
            }
        }
    }

    internal static async Task JoinAsync(string taskPath, string betPath, string taskId)
    {
        var asked = new List<(string Method, IDictionary<string, object> Dependent)>();
        foreach (var method in (await Database.Collection(betPath + "/methods").GetSnapshotAsync()).Documents.ToList())
        {
            var dependent = await Database.Document($"{betPath}/methods/{method.Id}/tasks/{taskId}").GetSnapshotAsync();
            if (dependent.Exists) asked.Add((method.Id, dependent.ToDictionary()));
        }

        int finished = asked.Count(x => Status(x.Dependent) >= (int)TaskStatuses.Published);
        await Database.Document(taskPath).SetFieldsAsync(new { currentStep = finished, totalSteps = asked.Count });
        if (finished < asked.Count) return;

        var best = asked.Where(x => Status(x.Dependent) == (int)TaskStatuses.Published)
            .OrderBy(x => Convert.ToInt64(Get(x.Dependent, "cost") ?? 0L)).FirstOrDefault();
        var fields = new Dictionary<string, object> { ["status"] = (int)LotteryTaskStatuses.Saving, ["coverMethod"] = best.Method };
        if (best.Method != null)
        {
            SelrivoDebugger.Instance.Log(1002, $"Juncao de {taskPath}: escolhido {best.Method} com custo {best.Dependent["cost"]} entre {asked.Count} metodo(s)");
            await Database.Document(betPath).SetFieldsAsync(new { status = (int)TaskStatuses.Published });
        }
        else
        {
            // Nenhum método publicou: a mensagem do último dependente diz o motivo.
            fields["stopDescription"] = asked.Select(x => Get(x.Dependent, "message")?.ToString()).LastOrDefault(x => !string.IsNullOrEmpty(x))
                ?? "Nenhum método de desdobramento atendeu o pedido";
        }
        await Database.Document(taskPath).SetFieldsAsync(fields);
    }

    private static int Status(IDictionary<string, object> dependent) =>
        Convert.ToInt32(Get(dependent, "status") ?? 0);

    private static object? Get(IDictionary<string, object> dependent, string key) =>
        dependent.TryGetValue(key, out var value) ? value : null;
}
