/*
 * Processes customer bet tasks from the database queues. ExecuteAsync first moves waiting tasks to
 * processing, one per bet at a time, stamped with this machine's id. It then carries out each
 * processing task of this machine that is not yet started in this process or is in Saving.
 * CarryOutAsync dispatches on the task type. Cover and ImportCover only request a cover and
 * return, leaving the task in processing until it reappears as Saving; SaveCoverAsync then writes
 * the bet file. FinishAsync records the final status, deletes the processing entry and recounts
 * the user's queues.
 */
using System.Text;
using GodNumber.CPlusPlus;
using Newtonsoft.Json;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Tasks;
using Selrivo.Lib.Utils;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Tarefas dos clientes (operação "clientes"). A fila tasks/lottolocos/waiting/&lt;usuário&gt; aponta os usuários
/// com tarefas em lottolocos/&lt;usuário&gt;/tasks/waiting/tasks/&lt;tarefa&gt; (003 LotteryTask). Cada tarefa passa a
/// .../processing/tasks (uma por aposta de cada vez) e é executada pelo taskType; ao fim fica com o status final em
/// &lt;aposta&gt;/tasks/&lt;tarefa&gt; e sai do processing. Os contadores waitingTasksCount/processingTasksCount e as filas
/// são os que o FixErrosOperatation reconstrói.
/// Cover e ImportCover pedem o desdobramento aos métodos (dependentes &lt;aposta&gt;/methods/&lt;M&gt;/tasks/&lt;tarefa&gt;,
/// bet-task = a própria tarefa) e esperam: o CoverProcess acorda a tarefa (status 0), o SolveOperation escolhe o
/// desdobramento (status Saving) e aqui se grava o arquivo da aposta.
/// </summary>
public partial class SolveCustomersOperation
{
    /// <summary>
    /// Method code of the customer importer. It is kept out of library lookups and normal cover
    /// requests and is used only for ImportCover.
    /// </summary>
    private const string ImportMethod = "ImpCust";

    // Bibliotecas de desdobramentos consultadas antes de pedir um novo: os métodos e as importações publicadas (ImpFile).
    private static readonly string[] LibraryMethods = ServerOperations.CoverMethodByOperation.Values.Where(x => x != ImportMethod).Append("ImpFile").ToArray();

    /// <summary>
    /// Resolved again on every access through the DatabaseManager singleton.
    /// </summary>
    private static IDatabase Database => SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();

    // Tarefas iniciadas por este processo; as que ficaram em Processing de uma execução anterior recomeçam.
    private readonly HashSet<string> _started = new HashSet<string>();

    /// <summary>
    /// Blocking wrapper around ExecuteAsync for synchronous callers.
    /// </summary>
    public void Execute()
    {
        ExecuteAsync().GetAwaiter().GetResult();
    }

    public async Task ExecuteAsync()
    {
        string machineId = MachineIdentifier.GetMachineId();

        // Phase one: for each user flagged as waiting, promote that user's waiting tasks.
        foreach (var user in (await Database.Collection("tasks/lottolocos/waiting").GetSnapshotAsync()).Documents.ToList())
        {
            // busyBets starts with the bets that already have a processing task, so no bet ever
            // gets a second task in processing.
            var busyBets = (await Database.Collection(TasksPath(user.Id, "processing")).GetSnapshotAsync()).Documents
                .Select(x => x.GetValue<string>("betId")).ToHashSet();
            var waiting = (await Database.Collection(TasksPath(user.Id, "waiting")).GetSnapshotAsync()).Documents
                .OrderBy(x => x.GetValue<long>("createDate")).ToList();
            bool moved = false;
            foreach (var doc in waiting)
            {
                // Uma tarefa por aposta de cada vez, na ordem de criação.
                if (!busyBets.Add(doc.GetValue<string>("betId"))) continue;
                // The whole document is copied and stamped with Processing and this machine's id.
                // Phase two relies on the id to pick only its own tasks.
                var task = new Dictionary<string, object>(doc.ToDictionary());
                task["status"] = (int)LotteryTaskStatuses.Processing;
                task["machineId"] = machineId;
                // The task is written to processing before it is deleted from waiting, so a
                // failure in between leaves a duplicate rather than losing the task.
                await Database.Document(TasksPath(user.Id, "processing") + "/" + doc.Id).SetAsync(task);
                await Database.Document(TasksPath(user.Id, "waiting") + "/" + doc.Id).DeleteAsync();
                moved = true;
            }
            // Counters and queue flags are recomputed when something moved, or when the waiting
            // list is empty, which clears the flag of a user with nothing left.
            if (moved || waiting.Count == 0)
                await UpdateQueuesAsync(user.Id);
        }

        // Phase two: run the processing tasks that belong to this machine.
        foreach (var user in (await Database.Collection("tasks/lottolocos/processing").GetSnapshotAsync()).Documents.ToList())
        {
            foreach (var doc in (await Database.Collection(TasksPath(user.Id, "processing")).GetSnapshotAsync()).Documents.ToList())
            {
                if (doc.GetValue<string>("machineId") != machineId) continue;
                int status = doc.GetValue<int>("status");
                // A Processing task runs once per process, because _started records its path; a
                // task waiting for a cover is therefore not requested again each pass. After a
                // restart the set is empty, so the task starts over. Saving tasks run on every
                // pass until FinishAsync deletes them.
                if ((status == (int)LotteryTaskStatuses.Processing && _started.Add(TasksPath(user.Id, "processing") + "/" + doc.Id)) || status == (int)LotteryTaskStatuses.Saving)
                    await CarryOutAsync(user.Id, doc);
            }
        }
    }

    private async Task CarryOutAsync(string userId, IDocumentSnapshot doc)
    {
        // The stored document becomes a LotteryTask through a JSON round trip, and its id is taken
        // from the document id.
        var task = JsonConvert.DeserializeObject<LotteryTask>(JsonConvert.SerializeObject(doc.ToDictionary()));
        task.id = doc.Id;
        string taskPath = TasksPath(userId, "processing") + "/" + task.id;
        string betPath = FirebasePath.BuildBetPath(userId, task.lotteryId, task.betId);
        var type = (BetTaskTypes)task.taskType;
        SelrivoDebugger.Instance.Log(1002, $"Tarefa {taskPath} ({type}) status {task.status}");
        try
        {
            var betDoc = await Database.Document(betPath).GetSnapshotAsync();
            if (!betDoc.Exists) throw new InvalidOperationException("Aposta não encontrada");
            var bet = JsonConvert.DeserializeObject<BetModel>(JsonConvert.SerializeObject(betDoc.ToDictionary()));

            // Saving means a cover was chosen and coverMethod names it. Without a method name, the
            // task fails with stopDescription as the message.
            if (task.status == (int)LotteryTaskStatuses.Saving)
            {
                string method = doc.GetValue<string>("coverMethod");
                if (string.IsNullOrEmpty(method)) throw new InvalidOperationException(task.stopDescription);
                await SaveCoverAsync(userId, task, bet, method);
                await FinishAsync(userId, taskPath, betPath, task, LotteryTaskStatuses.Success, null);
                return;
            }

            // The bet is marked busy with this task before any work starts.
            await Database.Document(betPath).SetFieldsAsync(new { situation = (int)BetSituations.WaitingMachine, currentTaskType = task.taskType, currentTaskId = task.id });
            switch (type)
            {
                case BetTaskTypes.Cover:
                    // Cover and ImportCover return without FinishAsync. The task stays in
                    // processing until a later pass finds it in Saving.
                    await RequestCoverAsync(task, bet, betPath, taskPath);
                    return;
                case BetTaskTypes.ImportCover:
                    await RequestImportAsync(task, bet, betPath, taskPath);
                    return;
                case BetTaskTypes.Delete:
                    // Exclusão lógica: o CleanTrash libera as cópias no blob (ReleaseRemovedBets) e apaga de vez.
                    await Database.Document(betPath).DeleteAsync();
                    // The bet's local work folder is removed as well, including its files.
                    string folder = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + betPath;
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    break;
                case BetTaskTypes.DeleteCheck:
                case BetTaskTypes.DeleteSimulate:
                    // Only the checks or simulations under the bet's current version are deleted.
                    await Database.Collection(VersionPath(betPath, bet) + (type == BetTaskTypes.DeleteCheck ? "/checks" : "/simulations")).DeleteAsync();
                    break;
                case BetTaskTypes.Check:
                    await CheckAsync(userId, task, bet, betPath);
                    break;
                case BetTaskTypes.Simulate:
                    await SimulateAsync(userId, task, bet, betPath, taskPath);
                    break;
                case BetTaskTypes.RandomGenerateBets:
                    await RandomBetsAsync(userId, task, bet);
                    break;
                case BetTaskTypes.ImportBets:
                    await ImportBetsAsync(userId, task, bet);
                    break;
                case BetTaskTypes.Filter:
                    throw new NotSupportedException("As regras de filtragem não existem neste servidor: a tarefa não pode ser feita");
                default:
                    throw new NotSupportedException($"Tarefa {type} não é atendida por este servidor");
            }
            // Every type that breaks out of the switch ends as a success.
            await FinishAsync(userId, taskPath, betPath, task, LotteryTaskStatuses.Success, null);
        }
        catch (Exception ex)
        {
            // Any failure, including the not-supported types, ends the task with Error and the
            // exception message as its description.
            SelrivoDebugger.Instance.LogError($"Falha na tarefa {taskPath}", ex);
            await FinishAsync(userId, taskPath, betPath, task, LotteryTaskStatuses.Error, ex.Message);
        }
    }

    /// <summary>Conferências e simulações ficam sob a versão corrente da aposta (ver CleanTrash.PurgeStaleBetVersions).</summary>
    internal static string VersionPath(string betPath, BetModel bet) => $"{betPath}/version/{bet.BetDate}";

    private static async Task RequestCoverAsync(LotteryTask task, BetModel bet, string betPath, string taskPath)
    {
        // CoverParams validates the parameters first, so an impossible bet fails before anything
        // is written.
        var (v, k, m, t) = CoverParams(bet);
        // The key v-k-m-t names the cover problem, so all bets with the same parameters share one
        // solution entry per method.
        string key = $"{v}-{k}-{m}-{t}";
        await Database.Document(betPath).SetFieldsAsync(new { status = (int)TaskStatuses.Processing });

        // Desdobramento já publicado: entra como dependente pronto e vai direto à junção, sem pedir a ninguém.
        bool published = false;
        // Each library holding a published entry with a file name is attached as a finished
        // dependent. Several libraries may match, and JoinAsync then chooses among them.
        foreach (var method in LibraryMethods)
        {
            var entry = await Database.Document($"methods/{method}/cover-solutions/{key}").GetSnapshotAsync();
            if (!entry.Exists || entry.GetValue<int>("status") != (int)TaskStatuses.Published || string.IsNullOrEmpty(entry.GetValue<string>("file-name"))) continue;
            await Database.Document($"{betPath}/methods/{method}").SetAsync(new { name = method });
            await Database.Document($"{betPath}/methods/{method}/tasks/{task.id}").SetAsync(new { status = (int)TaskStatuses.Published, cost = entry.GetValue<long>("cost"), progress = 100 });
            published = true;
        }
        if (published)
        {
            await SolveOperation.JoinAsync(taskPath, betPath, task.id);
            return;
        }

        // With no usable cover process launcher, no method is enabled and the task fails below.
        var methods = CoverProcessLauncher.IsAvailable() ? ServerOperations.EnabledCoverMethods(ServerConfigurationStore.EffectiveOperations) : new HashSet<string>();
        methods.Remove(ImportMethod);
        if (methods.Count == 0) throw new InvalidOperationException("Nenhum método de desdobramento disponível neste servidor");
        // One request goes to each enabled method, and each solver reads v, k, m, t and status 0
        // from the entry.
        foreach (var method in methods)
            await RequestAsync(method, key, new Dictionary<string, object> { ["v"] = v, ["k"] = k, ["m"] = m, ["t"] = t, ["status"] = 0 }, betPath, taskPath, task.id);
        // totalSteps is the number of methods asked, and progress starts at 0.
        await Database.Document(taskPath).SetFieldsAsync(new { currentStep = 0, totalSteps = methods.Count });
    }

    // O ImpCust confere o arquivo do cliente (linhas de k posições 1..v); a chave do pedido é o usuário e a tarefa.
    private static async Task RequestImportAsync(LotteryTask task, BetModel bet, string betPath, string taskPath)
    {
        var (v, k, m, t) = CoverParams(bet);
        if (!CoverProcessLauncher.IsAvailable() || !ServerOperations.EnabledCoverMethods(ServerConfigurationStore.EffectiveOperations).Contains(ImportMethod))
            throw new InvalidOperationException("Importação de desdobramentos indisponível neste servidor");
        // The customer's text is saved as a local file named after the task, and its full path
        // goes to the importer as args.
        string file = ImportFile(betPath, task.id);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, task.data?.ToString() ?? "");
        await Database.Document(betPath).SetFieldsAsync(new { status = (int)TaskStatuses.Processing });
        // The key is unique to this import, so an import request is never shared with another bet.
        await RequestAsync(ImportMethod, $"{betPath.Split('/')[1]}-{task.id}", new Dictionary<string, object> { ["v"] = v, ["k"] = k, ["m"] = m, ["t"] = t, ["status"] = 0, ["args"] = Path.GetFullPath(file) }, betPath, taskPath, task.id);
        await Database.Document(taskPath).SetFieldsAsync(new { currentStep = 0, totalSteps = 1 });
    }

    /// <summary>
    /// Registers the bet's task as a dependent of a method's cover-solutions entry. The entry is
    /// queued unless it is already queued or processing.
    /// </summary>
    private static async Task RequestAsync(string method, string key, Dictionary<string, object> request, string betPath, string taskPath, string taskId)
    {
        await Database.Document($"{betPath}/methods/{method}").SetAsync(new { name = method });
        await Database.Document($"{betPath}/methods/{method}/tasks/{taskId}").SetAsync(new { status = (int)TaskStatuses.Waiting, progress = 0 });
        string entryPath = $"methods/{method}/cover-solutions/{key}";
        var entry = await Database.Document(entryPath).GetSnapshotAsync();
        // An entry whose status is below Published counts as running, and its fields are kept so
        // the current run is not reset. A missing entry, or one at Published or later, is
        // rewritten with the new request.
        bool running = entry.Exists && entry.GetValue<int>("status") < (int)TaskStatuses.Published;
        if (!running)
            await Database.Document(entryPath).SetFieldsAsync(request);
        // O dependente é do usuário e da tarefa: ids de tarefa se repetem entre usuários.
        await Database.Document($"{entryPath}/dependecies/{betPath.Split('/')[1]}-{taskId}").SetAsync(new Dictionary<string, object>
            { ["path"] = $"{betPath}/methods/{method}/tasks/{taskId}", ["bet-task"] = taskPath });
        // Pedido já na fila do método (de outra aposta): basta o dependente.
        if (running && ((await Database.Document($"methods/{method}/waiting-tasks/{key}").GetSnapshotAsync()).Exists
                        || (await Database.Document($"methods/{method}/processing-tasks/{key}").GetSnapshotAsync()).Exists))
            return;
        // In every other case the key is put on the waiting queue with status 0, which also covers
        // a running entry that is on neither queue.
        await Database.Document($"methods/{method}/waiting-tasks/{key}").SetAsync(new { status = 0 });
    }

    /// <summary>
    /// Arquivo da aposta do desdobramento escolhido: cada bloco com a posição n (1..v) trocada pelo n-ésimo número
    /// escolhido, em ordem; sem coringas.
    /// </summary>
    private static async Task SaveCoverAsync(string userId, LotteryTask task, BetModel bet, string method)
    {
        var (v, k, m, t) = CoverParams(bet);
        var blocks = new List<UInt128>();
        // An imported cover is read back from the customer's file. Each number n sets bit n-1, and
        // blank lines give mask 0 and are skipped.
        if (method == ImportMethod)
        {
            foreach (var line in File.ReadLines(ImportFile(FirebasePath.BuildBetPath(userId, task.lotteryId, task.betId), task.id)))
            {
                UInt128 block = 0;
                foreach (var number in line.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    block |= UInt128.One << (int.Parse(number) - 1);
                if (block != 0) blocks.Add(block);
            }
        }
        else
        {
            // A library cover is downloaded from storage as one integer per line, and each integer
            // is decoded with k into a block bitmask.
            var entry = await Database.Document($"methods/{method}/cover-solutions/{v}-{k}-{m}-{t}").GetSnapshotAsync();
            using var stream = new MemoryStream();
            Database.Storage.DownloadObject($"covers/{method}/{entry.GetValue<string>("file-name")}", stream);
            foreach (var line in Encoding.UTF8.GetString(stream.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                blocks.Add(CoverMachineBase.Decode(UInt128.Parse(line), k));
        }
        if (blocks.Count == 0) throw new InvalidOperationException("Desdobramento vazio");

        // The sorted chosen values map bit positions to numbers. Example: with chosen 30, 5, 12
        // and block bits 0 and 2, the line is 5 and 30.
        var numbers = bet.choosenNumbers.Select(x => x.value).OrderBy(x => x).ToList();
        var items = blocks.Select(block => new BetItem
        {
            bet = Enumerable.Range(0, v).Where(n => ((block >> n) & 1) != 0).Select(n => numbers[n]).ToArray(),
            jockers = Array.Empty<int>()
        }).ToList();
        // Cover lines have exactly k numbers and no jokers.
        await WriteBetFileAsync(userId, task, bet, items, k, 0);
    }

    /// <summary>
    /// Grava o arquivo da aposta no formato novo de BetFile ('x', coringas por aposta, números por aposta; um byte
    /// por número ou coringa), sua cópia no blob, e aponta a aposta para ele (nova versão: BetDate).
    /// </summary>
    private static async Task WriteBetFileAsync(string userId, LotteryTask task, BetModel bet, IList<BetItem> items, int numbersByBet, int jockersByBet)
    {
        // The file is named after the task id, so each task writes a new file. The earlier
        // solution file is removed after the upload.
        string name = task.id;
        string local = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + FirebasePath.BuildBetPath(userId, task.lotteryId, task.betId) + "/" + name + ".dat";
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        using (var file = File.Create(local))
        {
            // Header: the byte 'x', then jokers per line, then numbers per line. Every count and
            // value is written as a single byte, so it must fit in 0..255.
            file.WriteByte((byte)'x');
            file.WriteByte((byte)jockersByBet);
            file.WriteByte((byte)numbersByBet);
            foreach (var item in items)
                foreach (var number in item.bet.Concat(item.jockers))
                    file.WriteByte((byte)number);
        }
        BetFileStore.UploadBetFile(userId, task.lotteryId, task.betId, name);
        // The old file is removed only when its name differs, so writing again under the same task
        // id keeps the file just uploaded.
        if (!string.IsNullOrEmpty(bet.solutionFileName) && bet.solutionFileName != name)
            BetFileStore.RemoveBetFile(userId, task.lotteryId, task.betId, bet.solutionFileName);

        // A new BetDate moves VersionPath, so checks and simulations of the previous lines no
        // longer appear under the current version.
        await Database.Document(FirebasePath.BuildBetPath(userId, task.lotteryId, task.betId)).SetFieldsAsync(new
        {
            solutionFileName = name,
            solutionCount = (long)items.Count,
            BetDate = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now)
        });
    }

    private async Task FinishAsync(string userId, string taskPath, string betPath, LotteryTask task, LotteryTaskStatuses status, string? description)
    {
        // stopDescription is null on success, which clears any earlier message.
        await Database.Document(taskPath).SetFieldsAsync(new Dictionary<string, object?>
        {
            ["status"] = (int)status,
            ["finishDate"] = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now),
            ["stopDescription"] = description
        });
        // A aposta guarda a tarefa terminada; apagada (Delete) ou ausente, não é recriada.
        if ((await Database.Document(betPath).GetSnapshotAsync()).Exists)
        {
            // The final task document is copied into the bet's task history.
            await Database.Document($"{betPath}/tasks/{task.id}").SetAsync((await Database.Document(taskPath).GetSnapshotAsync()).ToDictionary());
            await Database.Document(betPath).SetFieldsAsync(new
            {
                situation = (int)(status == LotteryTaskStatuses.Success ? BetSituations.Normal : BetSituations.Error),
                currentTaskType = (int)BetTaskTypes.None
            });
        }
        // The processing entry is deleted and its path forgotten, so a later restart of the same
        // id would run again and the recount below no longer includes it.
        await Database.Document(taskPath).DeleteAsync();
        _started.Remove(taskPath);
        await UpdateQueuesAsync(userId);
        SelrivoDebugger.Instance.Log(1002, $"Tarefa {taskPath} terminou: {status} {description}");
    }

    /// <summary>
    /// Recounts both collections and rewrites the user's counters. Each queue flag document exists
    /// only while its count is above zero.
    /// </summary>
    private static async Task UpdateQueuesAsync(string userId)
    {
        int waiting = (await Database.Collection(TasksPath(userId, "waiting")).GetSnapshotAsync()).Count;
        int processing = (await Database.Collection(TasksPath(userId, "processing")).GetSnapshotAsync()).Count;
        await Database.Document("lottolocos/" + userId).SetFieldsAsync(new { waitingTasksCount = (long)waiting, processingTasksCount = (long)processing });
        await QueueAsync("tasks/lottolocos/waiting/" + userId, userId, waiting > 0);
        await QueueAsync("tasks/lottolocos/processing/" + userId, userId, processing > 0);
    }

    private static Task QueueAsync(string path, string userId, bool on) =>
        on ? Database.Document(path).SetAsync(new { id = userId }) : Database.Document(path).DeleteAsync();

    private static string TasksPath(string userId, string queue) => $"lottolocos/{userId}/tasks/{queue}/tasks";

    private static string ImportFile(string betPath, string taskId) =>
        SingletonPattern<DatabaseManager>.Instance.WorkDirectory + betPath + "/" + taskId + ".txt";

    /// <summary>
    /// Requires 1 &lt;= t &lt;= min(k, m) and k, m &lt;= v, where v is the number of chosen
    /// numbers. Example: 10 numbers with K=6, M=5, T=4 passes; T=0 or K=11 fails the task.
    /// </summary>
    private static (int v, int k, int m, int t) CoverParams(BetModel bet)
    {
        int v = bet.choosenNumbers?.Count ?? 0, k = bet.K ?? 0, m = bet.M ?? 0, t = bet.T ?? 0;
        if (t < 1 || t > k || t > m || k > v || m > v)
            throw new InvalidOperationException($"Aposta sem desdobramento possível: {v} números, K={k}, M={m}, T={t}");
        return (v, k, m, t);
    }
}
