/*
 * Runs one cover computation for a key and records its outcome. Solve reads the tracking task and
 * the cover-solutions entry (or splits the key), builds a fresh machine from Method, runs it,
 * uploads the resulting list as a serialized file to storage and writes status, cost and file name
 * back. While the machine runs, its ChangeStatusEvent pushes progress to the tracking document and
 * to each dependent listed under the cover's dependecies collection, and a final 100% call wakes
 * the dependents' bet tasks. Dependents and pause requests reach the machine through live
 * listeners, or in WebDb mode through PollAsync reads throttled to one per 30 seconds. A pause
 * cancels the machine and moves the task back to waiting-tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Cover;
using Selrivo.Lib.Tasks;
using Selrivo.Core.Commom;
using GodNumber.CPlusPlus;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.Lib.Utils;
using Selrivo.Lib.Utils;

namespace CoverProcess
{
    /// <summary>
    /// Holds the state of the Solve run in progress: Solve sets the path and flag fields, and the
    /// status handlers and PollAsync read them from other threads, so they describe the last Solve
    /// started on this instance.
    /// </summary>
    class Solver
    {

        // A CLI roda em processo separado do servidor, entao nao le o valor do servidor: cada processo tem a propria config.
        private static readonly bool WebDbMode = SelrivoEnvironment.GetCurrentNoSqlDatabase() == SelrivoEnvironment.NoSqlDatabaseType.WebDb;

        /// <summary>
        /// MinValue makes the first status event run the dependent owner check; after that it runs
        /// at most once per MongoConstants.TIME_CHECK_REMOVED_BETS milliseconds.
        /// </summary>
        private DateTime _timeToNextCheckBets = DateTime.MinValue;
        /// <summary>
        /// MinValue lets the first unforced poll read at once; each read that goes ahead pushes
        /// this 30 seconds forward.
        /// </summary>
        private DateTime _nextPoll = DateTime.MinValue;

        /// <summary>
        /// Reads happen at most once every 30 seconds per Solver. Passing force skips that wait,
        /// which the first read and the final 100% update rely on to get a fresh dependents list.
        /// Outside WebDb the listeners in Solve do this job, so this returns at once.
        /// The final call (finished) reads only the dependents: the work is done, so a pause set
        /// now is not applied, as the listener stopped before that call does outside WebDb.
        /// </summary>
        private async Task PollAsync(INewCoverMachine method, bool force = false, bool finished = false)
        {
            // A forced call (first read, final 100% update) ignores the wait, but outside WebDb
            // nothing is read at all.
            if (!WebDbMode || (!force && _nextPoll > DateTime.Now))
                return;
            // The next slot is set before reading, so a read that fails still waits the full 30
            // seconds before being retried.
            _nextPoll = DateTime.Now.AddSeconds(30);

            try
            {
                // Reads the whole dependecies collection of this cover; _dependenciesPath must
                // already be set, which Solve does before its first forced poll.
                var coleta = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase()
                    .Collection(_dependenciesPath)
                    .GetSnapshotAsync();
                // A null snapshot or document list becomes an empty list, which
                // ExecuteChangeStatusActions treats as having no dependents and may cancel the run
                // for.
                method.DependecyDocs = coleta?.Documents?.ToList() ?? new List<IDocumentSnapshot>();
            }
            catch (Exception ex)
            {
                // On failure the previous DependecyDocs list stays in place, so progress keeps
                // going to the last known dependents.
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Nao conseguiu ler as dependencias de " + _dependenciesPath + ": " + ex.Message);
            }

            if (finished)
                return;

            try
            {
                // The tracking task is read fresh each time; once PauseAsync deletes it, later
                // polls find it missing and do nothing.
                var taskDoc = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase()
                    .Document(_processingTaskPath)
                    .GetSnapshotAsync();
                if (taskDoc != null && taskDoc.Exists)
                {
                    var taskData = taskDoc.ToDictionary();
                    // Only the exact string "pause" triggers the requeue; a missing or null state
                    // is ignored.
                    if (taskData.ContainsKey("state") && taskData["state"]?.ToString() == "pause")
                        await PauseAsync(method, taskData);
                }
            }
            catch (Exception ex)
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Nao conseguiu ler a tarefa " + _processingTaskPath + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Requeues a paused public run. It clears the dependents so later status events notify
        /// nobody, sets _paused so Solve keeps the public cover-solutions entry, cancels the
        /// machine, then copies the task data with state reset to "normal" into waiting-tasks under
        /// the same key and deletes it from processing-tasks. Writing before deleting means a
        /// failure between the two leaves the task in both collections rather than in neither.
        /// </summary>
        private async Task PauseAsync(INewCoverMachine method, IDictionary<string, object> dic)
        {
            // A pausa serve so para a roda publica, nunca para a privativa.
            if (_privateRun)
                return;

            method.DependecyDocs = new List<IDocumentSnapshot>();
            _paused = true;
            method.Cancel(true);
            var processingTasksCollection = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("methods/" + method.MethodName + "/processing-tasks");
            var waitingTasksCollection = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("methods/" + method.MethodName + "/waiting-tasks");
            // This mutates the caller's snapshot dictionary, which is then written as the whole
            // waiting-tasks document.
            dic["state"] = "normal";
            await waitingTasksCollection.Document(_coverKey).SetAsync(dic);
            await processingTasksCollection.Document(_coverKey).DeleteAsync();
        }

        /// <summary>
        /// Must be set before Solve, which reads its MethodName and calls Create; the instance
        /// itself never runs.
        /// </summary>
        public INewCoverMachine Method { get => _method; set => _method = value; }

        /// <summary>
        /// Hands the work to the thread pool without awaiting, so the machine's raising thread is
        /// not held by database writes; any exception ends in ExecuteChangeStatusActions' own
        /// catch.
        /// </summary>
        private void _method_ChangeStatusEvent(INewCoverMachine method, string methodName, string key, float progress, long cycles, long cost, TaskStatuses status, string message)
        {
            Task.Run(async () => await ExecuteChangeStatusActions(method, methodName, key, progress, cycles, cost, status, message));
        }

        /// <summary>
        /// Shared by the machine's progress events and by Solve's final direct call with progress
        /// 100. It refreshes dependents (WebDb), writes progress, message, cost, cycles and status
        /// to the tracking task and to each dependent's "path" document, prunes dependents whose
        /// owner is gone, and on 100 wakes each "bet-task" and may notify the WebApi.
        /// </summary>
        private async Task ExecuteChangeStatusActions(INewCoverMachine method, string methodName, string key, float progress, long cycles, long cost, TaskStatuses status, string message)
        {
            bool checkBets = false;
            try
            {

                // Only the event that crosses the deadline gets checkBets set, so owner checks run
                // for one event per interval, not for every event.
                if (_timeToNextCheckBets < DateTime.Now)
                {
                    _timeToNextCheckBets = DateTime.Now.AddMilliseconds(MongoConstants.TIME_CHECK_REMOVED_BETS);
                    checkBets = true;
                }

                // Roda automatica que esta sendo matada: nao continua rodando/reavisando ate o SIGKILL chegar.
                if (method.Canceled)
                    return;

                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} Progress de  {methodName} ({key}) {progress} - {message}");

                // Progress 100 forces a poll for a fresh dependents list and marks it finished, so
                // a pause set at the very end is not applied.
                await PollAsync(method, progress == 100, progress == 100);

                var docs = method.DependecyDocs;

                if (progress == 100)
                    SelrivoDebugger.Instance.Log(ErrorCode.Nothing, $"Roda {methodName} ({key}) terminou com status {status}: avisando {docs.Count} dependente(s).");

                // A run with no dependents is cancelled once it is older than 15 seconds; for
                // example, a machine started at 10:00:00 that reports at 10:00:20 with an empty
                // list is cancelled, and Solve then takes its cancelled path.
                if (docs.Count == 0)
                {
                    if (method.InitDateTime.AddSeconds(15) < DateTime.Now)
                        method.Cancel();
                }

                // The same payload goes to the tracking task and to every dependent; status is
                // stored as the enum's integer value.
                var dependecyObj = new Dictionary<string, object>
                {
                    { "progress", progress },
                    { "message", message },
                    { "cost", cost },
                    { "cycles", cycles },
                    { "status", (int)status }
                };

                // Falls back to the public processing-tasks path built from methodName and key
                // when Solve has not set _processingTaskPath.
                string trackingPath = _processingTaskPath;
                if (trackingPath == null)
                    trackingPath = "methods/" + methodName + "/processing-tasks/" + key;

                await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(trackingPath).SetFieldsAsync(dependecyObj);

                SelrivoDebugger.Instance.Log(ErrorCode.Notify, $"Sinalizando para tarefa principal  {method.Name} ({method.WhellKey}) = {progress} {cost}  {cycles}");

                // Each dependent has its own try, so a failure on one still lets the rest be
                // updated.
                foreach (var queryResult in docs)
                {
                    try
                    {
                        // Each dependent document carries "path", the document that mirrors
                        // progress, and "bet-task", the document woken at 100%.
                        var dependecyPath = queryResult.GetValue<string>("path");
                        var betTask = queryResult.GetValue<string>("bet-task");
                        await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(dependecyPath).SetFieldsAsync(dependecyObj);
                        if (checkBets)
                        {
                            // When the owner check fails, the dependent is removed from this
                            // cover's dependecies collection by its document Id, so it stops being
                            // notified.
                            if (!await OwnerExists(dependecyPath))
                            {
                                if (!string.IsNullOrEmpty(_dependenciesPath))
                                    await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection(_dependenciesPath).Document(queryResult.Id).DeleteAsync();
                            }
                        }

                        // ACORDA a tarefa de aposta que espera esta roda ficar pronta (status 0).
                        if (progress == 100)
                        {
                            // A failed wake is logged and the loop goes on; status 0 is what the
                            // waiting bet task looks for.
                            try { await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(betTask).SetFieldsAsync(new { status = 0 }); }
                            catch (Exception ex) { SelrivoDebugger.Instance.Log(ErrorCode.Nothing, "Nao conseguiu acordar a tarefa dependente " + betTask + ": " + ex.Message); }
                            SelrivoDebugger.Instance.Log(1002, $"Sinalizando para tarefa principal o termino de {method.Name} ({method.WhellKey})");
                        }
                    }
                    catch { }
                }

                // Web-DB: a roda publica terminou (ou a privativa publicou), avisa a WebApi, que limpa as tarefas dependentes.
                if (WebDbMode && progress == 100 && (!_privateRun || status == TaskStatuses.Published))
                {
                    // A private run notifies only when its status is Published; a failed
                    // notification is logged and does not change the run's outcome.
                    try
                    {
                        await SingletonPattern<WebApiConnection>.Instance.NotifyCoverFinishedAsync(methodName, key);
                        SelrivoDebugger.Instance.Log(ErrorCode.Nothing, $"WebApi avisada do fim de {methodName} ({key}).");
                    }
                    catch (Exception ex)
                    {
                        SelrivoDebugger.Instance.Log(ErrorCode.Nothing, $"Nao conseguiu avisar a WebApi do fim de {methodName} ({key}): {ex.Message}");
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Checks that a dependent's owners still exist and are unfinished. For
        /// "a/b/methods/c/tasks/d", betTaskPath is "a/b/methods/c" and methodPath is "a/b"; either
        /// missing, or a status at or above Published, returns false. A path lacking "/tasks/" or
        /// "/methods/" makes Substring throw, which the caller's per-dependent catch absorbs.
        /// </summary>
        private async Task<bool> OwnerExists(string dependecyPath)
        {
            int index = dependecyPath.LastIndexOf("/tasks/");
            var betTaskPath = dependecyPath.Substring(0, index);
            var betTask = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(betTaskPath).GetSnapshotAsync();
            if (!betTask.Exists)
                return false;

            index = dependecyPath.LastIndexOf("/methods/");
            var methodPath = dependecyPath.Substring(0, index);
            var method = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(methodPath).GetSnapshotAsync();
            if (!method.Exists)
                return false;

            // Relies on the enum order: any status numerically at or above Published counts as
            // finished.
            if (Convert.ToInt32(method.ToDictionary()["status"]) >= (int)TaskStatuses.Published)
                return false;

            return true;
        }

        /// <summary>
        /// Set by Solve before any poll or listener starts; empty or null skips the pruning delete.
        /// </summary>
        private string _dependenciesPath;
        /// <summary>
        /// The tracking task: privateTaskPath for private runs, otherwise path + "/" + coverKey.
        /// </summary>
        private string _processingTaskPath;
        private string _coverKey;
        // True quando esta rodada e a roda privativa. A flag e definida logo no inicio de Solve.
        private bool _privateRun;
        // A pausa cancela a roda, mas a entrada da biblioteca fica para a tarefa devolvida a waiting-tasks.
        private bool _paused;

        /// <summary>
        /// Template only; see Method.
        /// </summary>
        private INewCoverMachine _method;

        /// <summary>
        /// Runs one cover end to end: resolve the tracking path, read the tracking task and cover
        /// parameters, create and wire a fresh machine, solve or pick up an earlier result, store
        /// the file, publish, send the final 100% update, close the audit and delete the tracking
        /// task. The machine is disposed in finally whatever path is taken.
        /// </summary>
        public async Task Solve(string coverKey, string path, string privateTaskPath = null)
        {

            // Roda privativa: coverKey vem no formato v-k-m-t e a tarefa de tracking fica no caminho privado indicado.
            // O resultado so e publicado em cover-solutions ao final, e so se melhorar o existente.
            _privateRun = !string.IsNullOrEmpty(privateTaskPath);

            // For example, path "methods/X/processing-tasks" and key "10-6-5-4" give
            // "methods/X/processing-tasks/10-6-5-4".
            _processingTaskPath = _privateRun ? privateTaskPath : (path + "/" + coverKey);

            _coverKey = coverKey;
            var doc = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(_processingTaskPath).GetSnapshotAsync();
            TaskStatuses startStatus = TaskStatuses.Waiting;
            bool abortNow = false;
            bool independetProcess = false;
            // An existing tracking task supplies the abort flag and the start status; without one
            // the run is independent, starts as Waiting, raises no progress events and builds its
            // parameters from the key.
            if (doc.Exists)
            {
                abortNow = doc.GetValue<bool?>("error") ?? false;
                startStatus = (TaskStatuses)doc.GetValue<int>("status");
            }
            else
            {
                Console.WriteLine("Processando por fora do programa principal");
                independetProcess = true;
            }

            string coverWhellsPath = "methods/" + _method.MethodName + "/cover-solutions/" + coverKey;

            SelrivoDebugger.Instance.Log(ErrorCode.Job, $"Entrando em solve  {_method.MethodName} ({coverKey}) ");

            IDictionary<string, object> cover = new Dictionary<string, object>();
            // A public tracked run needs its cover-solutions entry; if it is gone, the tracking
            // task is deleted and nothing runs.
            if (!independetProcess && !_privateRun)
            {
                var snp = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(coverWhellsPath).GetSnapshotAsync();
                if (!snp.Exists)
                {
                    await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(_processingTaskPath).DeleteAsync();
                    return;
                }
                cover = snp.ToDictionary();
            }
            else
            {
                // The key must have at least four dash-separated parts: "10-6-5-4" gives v=10,
                // k=6, m=5, t=4. Fewer parts throw here, before the machine is created.
                var keyParts = coverKey.Split('-');
                cover["v"] = keyParts[0];
                cover["k"] = keyParts[1];
                cover["m"] = keyParts[2];
                cover["t"] = keyParts[3];
                if (_privateRun)
                {
                    // Each private run gets a tempId from the current ticks, passed to SetParams,
                    // Solve and the published record.
                    cover["tempId"] = DateTime.Now.Ticks.ToString();
                }
            }

            int v = Convert.ToInt32(cover["v"]);
            int k = Convert.ToInt32(cover["k"]);
            int m = Convert.ToInt32(cover["m"]);
            int t = Convert.ToInt32(cover["t"]);
            string tempId = string.Empty;
            if (cover.ContainsKey("tempId"))
            {
                tempId = (cover["tempId"] ?? "").ToString();
            }
            string args = "";
            if (cover.ContainsKey("args"))
            {
                args = (cover["args"] ?? "").ToString();
            }

            // Any non-empty args marks an import, which only changes the error messages chosen
            // below.
            bool isImport = !string.IsNullOrEmpty(args);
            // Rastreio da execucao (comeca depois dos checks antes de rodar; termina nos desfechos).
            string auditExecutionId = null;
            long auditStartedAt = 0;

            // All work uses a fresh instance. _method only supplies the name and Create.
            INewCoverMachine method = _method.Create();

            try
            {

                // Independent runs do not subscribe, so they push no progress; the final 100%
                // update below is still called directly.
                if (!independetProcess)
                    method.ChangeStatusEvent += _method_ChangeStatusEvent;

                // Set before PollAsync and the listeners, which both read it.
                _dependenciesPath = $"methods/{_method.MethodName}/cover-solutions/{coverKey}/dependecies";
                IChangeListener _listener = null;
                IChangeListener _listenerPath = null;
                if (WebDbMode)
                {
                    // Em webdb as listas de "dependentes" e de "roda pausada" sao lidas pela propria CLI:
                    // troca o listener (nesta inicializacao e periodicamente, ver PollAsync) por leituras das collections.
                    method.DependecyDocs = new List<IDocumentSnapshot>();
                    await PollAsync(method, force: true);
                }
                else
                {
                    // Mantem os listeners em tempo real.
                    _listener = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection(_dependenciesPath)
                        .Listen(querySnapShopt =>
                        {
                            // Each snapshot replaces the whole list, so a removed dependent
                            // disappears from the next status event.
                            method.DependecyDocs = new List<IDocumentSnapshot>();
                            foreach (IDocumentSnapshot documentSnapshot in querySnapShopt.Documents)
                            {
                                method.DependecyDocs.Add(documentSnapshot);
                            }
                        });

                    _listenerPath = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(_processingTaskPath)
                      .Listen(async docSnapShopt =>
                      {
                          // Outside WebDb a pause is seen as soon as the tracking document
                          // changes, not on a 30-second poll.
                          if (docSnapShopt.Exists)
                          {
                              var dic = docSnapShopt.ToDictionary();
                              if (dic.ContainsKey("state") && dic["state"].ToString() == "pause")
                              {
                                  await PauseAsync(method, dic);
                              }
                          }
                      });
                }

                method.SetParams(v, k, m, t, tempId);
                method.SetArgs(args);

                TaskStatuses status = TaskStatuses.Processing;
                string error = "";
                long cost = 0;

                SelrivoDebugger.Instance.Log(ErrorCode.Job, $"Verifica se o processamento ta waiting ou process {method.MethodName} ({coverKey}) ");

                // Only Waiting or Processing starts the machine and the audit; any other start
                // status reuses the stored result from cover-solutions.
                if (startStatus == TaskStatuses.Waiting || startStatus == TaskStatuses.Processing)
                {
                    // Gera o executionId apos o check Waiting/Processing.
                    auditExecutionId = TaskExecutionAudit.NewExecutionId();
                    auditStartedAt = JavascriptUtil.GetJavascriptTimeStamp(DateTime.UtcNow);
                    await TaskExecutionAudit.StartAsync(auditExecutionId, "cover", _method.MethodName, coverKey, MachineIdentifier.GetMachineId(), null, null, null,
                        new { v = v, k = k, m = m, t = t, privateRun = _privateRun, import = isImport });

                    string fileName = string.Empty;

                    try
                    {
                        // 3. faz o processamento e, de acordo com o metodo guarda os desdobramentos
                        if (method.CanSolve())
                        {
                            // Equal k, m and t are rejected before the machine starts; so is a
                            // task whose "error" flag was set.
                            if (k == m && m == t)
                                throw new Exception("Ocorreu algum erro. Combinação simples inadequada para o método. Tente novamente elaborar a aposta.");
                            if (abortNow)
                                throw new Exception("Após várias tentativas de iniciar o processamento sem sucesso a tarefa foi abortada");

                            method.Start();

                            SelrivoDebugger.Instance.Log(ErrorCode.Job, $"Entrou no solve {method.MethodName} ({coverKey}) ");
                            // When v is at most k the machine's Solve is not called and the
                            // single-entry list gives cost 1; for example v=6, k=6 stores one
                            // entry.
                            List<UInt128> list = new List<UInt128> { 0 };
                            if (v > k)
                            {
                                list = method.Solve(v, k, m, t, tempId);
                            }

                            SelrivoDebugger.Instance.Log(ErrorCode.Job, $"Saiu do  solve {method.MethodName} ({coverKey}) ");

                            // A null or empty result is an error only when the run was not
                            // cancelled; the machine's own Error text takes precedence over the
                            // generic messages.
                            if (!method.Canceled)
                            {
                                if (list == null || list.Count == 0)
                                {
                                    if (string.IsNullOrEmpty(method.Error))
                                    {
                                        if (isImport)
                                            throw new Exception("O arquivo importado não garante o fechamento para os parâmetros preenchidos");

                                        throw new Exception("Combinacao acima da capacidade do metodo");
                                    }

                                    throw new Exception(method.Error);
                                }
                            }

                            // Cancelling, from a pause or from having no dependents, ends here.
                            // The tracking task is deleted, and so is the public entry for public
                            // runs that were not paused. The audit is marked cancelled and the final
                            // notify is skipped.
                            if (method.Canceled)
                            {
                                // Cancellation returns here, inside try, so the finally block
                                // still disposes the machine.
                                await TaskExecutionAudit.CancelAsync(auditExecutionId, auditStartedAt);
                                // Execução cancelada: não publica e remove o documento da tarefa pois a solução não é completa.
                                await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(_processingTaskPath).DeleteAsync();
                                // A paused run keeps the public entry because its task went back
                                // to waiting-tasks and will need it.
                                if (!_privateRun && !_paused)
                                {
                                    // A privativa nunca apaga o cover-solutions publico.
                                    await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(coverWhellsPath).DeleteAsync();
                                }

                                return;
                            }
                            // Cost is the number of entries in the result list.
                            cost = list.Count;

                            // An import is stored under ImportedFileMethod's name and the
                            // machine's WhellKey, not under this cover key, with the full cover
                            // dictionary plus status, cost and file name.
                            if (method.IsImporter)
                            {
                                bool saveImportedFile = true;
                                INewCoverMachine methodImp = new ImportedFileMethod();
                                string importedCoverPath = "methods/" + methodImp.MethodName + "/cover-solutions/" + method.WhellKey;
                                var importedCoverDoc = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(importedCoverPath).GetSnapshotAsync();
                                // An import is not saved when the library already holds a
                                // published import whose cost is no higher.
                                if (importedCoverDoc.Exists && Convert.ToInt32(importedCoverDoc.ToDictionary()["status"]) == (int)TaskStatuses.Published && Convert.ToInt64(importedCoverDoc.ToDictionary()["cost"]) <= cost)
                                {
                                    saveImportedFile = false;
                                }
                                if (saveImportedFile)
                                {
                                    // The file name joins WhellKey and the entry count: WhellKey
                                    // "K" with 120 entries gives "K_120.dat".
                                    fileName = method.WhellKey + "_" + list.Count.ToString() + ".dat";
                                    var storagePath = "covers/" + methodImp.MethodName + "/" + fileName;
                                    // Save throws on upload failure, which the catch below turns
                                    // into Rejected.
                                    Save(list, storagePath);

                                    cover["status"] = (int)TaskStatuses.Published;
                                    cover["cost"] = cost;
                                    cover["file-name"] = fileName;
                                    await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(importedCoverPath).SetAsync(cover);
                                }
                            }
                            else
                            {
                                // Roda privativa: se a biblioteca ja tem custo igual ou menor (INCLUSIVE),
                                // nao sobrescreve nem republica. So escreve em melhora estrita.
                                bool doesNotImprove = _privateRun && !await ImprovesLibraryAsync(coverWhellsPath, cost);
                                if (doesNotImprove)
                                {
                                    SelrivoDebugger.Instance.Log(ErrorCode.Nothing, $"Roda {method.MethodName} ({coverKey}) pronta com custo {cost}; a biblioteca ja tem igual ou melhor, mantida.");
                                    // A null fileName marks a private result that is not written
                                    // to cover-solutions; the status still becomes Published.
                                    fileName = null;
                                }
                                else
                                {
                                    fileName = method.WhellKey + "_" + list.Count.ToString() + ".dat";
                                    var storagePath = "covers/" + method.MethodName + "/" + fileName;
                                    Save(list, storagePath);
                                }
                            }
                            status = TaskStatuses.Published;
                        }
                        else
                        {
                            // CanSolve false is a rejection, not an exception: the machine is
                            // stopped and a capacity or import message is chosen.
                            SelrivoDebugger.Instance.Log(ErrorCode.Job, $"Acusou impossibilidade no can solve{_method.MethodName} ({coverKey}) ");
                            method.Stop();

                            status = TaskStatuses.Rejected;

                            if (isImport) error = "Ocorreu um erro desconhecido na importação do arquivo";
                            else error = "Combinacao acima da capacidade estipulada para o método";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every exception here, including the guards above and upload failures,
                        // ends as Rejected; messages containing "external component" are replaced
                        // by the generic capacity or import text.
                        method.Stop();
                        status = TaskStatuses.Rejected;
                        if ((ex.Message ?? "").ToLower().Contains("external component"))
                        {
                            if (isImport) error = "Ocorreu um erro desconhecido na importação do arquivo";
                            else error = "Combinação acima da capacidade do método";
                        }
                        else
                            error = ex.Message;
                    }

                    // A public run writes status, cost and file name whatever the outcome, so a
                    // rejection is recorded in the library entry.
                    if (!_privateRun)
                    {
                        // A publica atualiza status, custo e nome do arquivo em cover-solutions/<key>.
                        cover = new Dictionary<string, object>();
                        cover["status"] = (int)status;
                        cover["cost"] = cost;
                        cover["file-name"] = fileName;
                        await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(coverWhellsPath).SetFieldsAsync(cover);
                    }
                    else if (status == TaskStatuses.Published && fileName != null)
                    {
                        // A privativa atualiza os campos minimos, os de identificacao (v, k, m, t, tempId) e o publishedBy.
                        await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(coverWhellsPath).SetFieldsAsync(new Dictionary<string, object> { { "status", (int)status }, { "cost", cost }, { "file-name", fileName }, { "v", v }, { "k", k }, { "m", m }, { "t", t }, { "tempId", tempId }, { "publishedBy", MachineIdentifier.GetMachineId() } });
                        SelrivoDebugger.Instance.Log(ErrorCode.Nothing, $"Roda {method.MethodName} ({coverKey}) publicada na biblioteca com custo {cost}.");
                    }
                    else if (status == TaskStatuses.Rejected)
                    {
                        // Roda falhou nesta maquina: NAO publica nada e nao toca na biblioteca.
                        SelrivoDebugger.Instance.Log(ErrorCode.Nothing, $"Roda {method.MethodName} ({coverKey}) falhou nesta maquina: {error}. Biblioteca mantida.");
                    }
                }
                else
                {
                    // Reuses the stored cost and status so the final update below can still notify
                    // dependents of the earlier result.
                    SelrivoDebugger.Instance.Log(ErrorCode.Job, $"Quando entrou o processo ja tava conmcluido {_method.MethodName} ({coverKey}) ");
                    var snpDone = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(coverWhellsPath).GetSnapshotAsync();
                    cover = snpDone.ToDictionary();
                    cost = Convert.ToInt64(cover["cost"]);
                    status = (TaskStatuses)Convert.ToInt32(cover["status"]);
                }

                // Aborta o listener de processing-tasks
                if (_listener != null)
                    await _listener.StopAsync();
                if (_listenerPath != null)
                    await _listenerPath.StopAsync();
                // Unsubscribing first leaves the direct call below as the final status write.
                method.ChangeStatusEvent -= _method_ChangeStatusEvent;

                if (status == TaskStatuses.Published)
                {
                    // The final call sends progress 100, which forces a poll, updates every
                    // dependent, wakes their bet tasks and may notify the WebApi.
                    await ExecuteChangeStatusActions(method, method.MethodName, coverKey, 100, 0, cost, status, "concluido");
                    if (auditExecutionId != null)
                        await TaskExecutionAudit.CompleteAsync(auditExecutionId, auditStartedAt, new { cost = cost });
                }
                else
                {
                    // Failures report cost 0 and carry the error text as the message.
                    await ExecuteChangeStatusActions(method, method.MethodName, coverKey, 100, 0, 0, status, error);
                    if (auditExecutionId != null)
                        await TaskExecutionAudit.FailAsync(auditExecutionId, auditStartedAt, error);
                }

                // The tracking task is deleted once the final update and audit are done.
                await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(_processingTaskPath).DeleteAsync();

            }
            finally
            {
                method?.Dispose(); // libera a memoria nativa sempre, inclusive se o metodo lancar antes de definir status.
            }
        }

        // @nome: ImprovesLibraryAsync
        // @funcao: Responder se a roda (ja terminada, custo definitivo = list.Count) traz ganho para a biblioteca nesta chave.
        // @resumo: Le o cover-solutions da chave. Melhora se a chave ainda NAO esta publicada, ou se o custo novo e ESTRITAMENTE menor que o publicado.
        //          Empate (custo igual) NAO melhora. Falha de leitura melhora.
        private async Task<bool> ImprovesLibraryAsync(string coverWhellsPath, long cost)
        {
            try
            {
                var doc = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document(coverWhellsPath).GetSnapshotAsync();
                if (doc == null || !doc.Exists)
                    return true;

                var dic = doc.ToDictionary();
                if (!dic.TryGetValue("status", out var s) || Convert.ToInt32(s) != (int)TaskStatuses.Published)
                    return true;

                long existing = long.MaxValue;
                if (dic.TryGetValue("cost", out var c) && c != null)
                    existing = Convert.ToInt64(c);

                // With a published cost of 120, a new cost of 118 improves and 120 does not; a
                // missing cost field leaves long.MaxValue, so any cost improves.
                return cost < existing;
            }
            catch
            {
                return true; // falha de leitura: publica
            }
        }

        /// <summary>
        /// Converts each UInt128 to a string, serializes that list with SelrivoFormatter into
        /// memory and uploads it to storage under the given path as application/octet-stream.
        /// </summary>
        private void Save(List<UInt128> solution, string filename)
        {
            MemoryStream ms = new();
            SelrivoFormatter formatter = new();
            formatter.Serialize(ms, ConvertUtil.ListUI128ToListString(solution));

            var storageInterface = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Storage;

            try
            {
                storageInterface.UploadObject(filename, "application/octet-stream", ms);
            }
            catch (Exception ex)
            {
                // The upload error is logged, then rethrown wrapped with the original as inner
                // exception, so Solve marks the run Rejected.
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, ex.Message);
                // An upload failure throws in every mode, and the run ends up Rejected instead of
                // publishing a file name whose file does not exist.
                throw new Exception("Nao foi possivel guardar o desdobramento na nuvem: " + ex.Message, ex);
            }
        }
    }
}
