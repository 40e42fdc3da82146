/*
 * Runs one cover method as a task queue kept in the database under methods/{MethodName}. A
 * listener on waiting-tasks moves tasks into processing-tasks while free memory allows. Each
 * processing task then gets a thread-pool monitor that starts or attaches to a CoverProcess, waits
 * for it to exit, counts failures per task id and reloads both queues. Execute blocks in a
 * one-second loop that renews the listener and rechecks tasks claimed by other machines once their
 * claim lapses. On leaving the loop it stops the listener and kills the tracked processes.
 * _executionList, locked on itself, keeps a task from getting two monitors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Lib.Cover;
using Selrivo.Lib.Utils;

namespace Selrivo.Core.Lib.Operations;

public class BaseMethodOperation 
{

    /// <summary>
    /// Ids of processing tasks that have a live monitor. When the list is empty, a waiting task may
    /// be accepted even without enough free memory.
    /// </summary>
    private List<string> _executionList = new List<string>();
    
    public object CommandLineUtilities { get; private set; }
    
    protected INewCoverMachine _method;
    /// <summary>
    /// Non-zero exit count per task id, kept across monitor runs so retries of one id add up.
    /// </summary>
    readonly ConcurrentDictionary<string, int> _errorCounts = new ConcurrentDictionary<string, int>();
    
    //Listeners
    private ICollectionReference _waitingTasksCollection;
    private ICollectionReference _processingTasksCollection;

    bool _isRunning;
    
    IChangeListener _waitingTasksListener;

    bool _isRenewing;

    System.Timers.Timer _timer = null;

    /// <summary>
    /// Earliest moment a claim held by another machine should be looked at again, where MaxValue
    /// means none is pending. It is only lowered by SkipClaimed and reset by the Execute loop.
    /// </summary>
    DateTime _nextClaimRecheck = DateTime.MaxValue;

    /// <summary>
    /// Returns true, leaving the task alone, when another machine holds an unexpired claim on it.
    /// It also pulls _nextClaimRecheck back to the claim's end plus 5 seconds: a claim until
    /// 10:00:00 gives 10:00:05, which replaces a pending 10:01:00 but not 09:59:00.
    /// </summary>
    bool SkipClaimed(IDictionary<string, object> doc, string id)
	{
		string machineId = MachineIdentifier.GetMachineId();
		if(!CoverClaim.IsHeldByOther(doc, machineId, DateTime.Now)) return false;
		DateTime limit = JavascriptUtil.FromJavascriptTimeStamp(CoverClaim.ClaimedUntil(doc)).AddSeconds(5);
		if (limit < _nextClaimRecheck) _nextClaimRecheck = limit;
		SelrivoDebugger.Instance.Log(1001, $"{_method.MethodName} {id}: reservada por {CoverClaim.ClaimedBy(doc)} ate' {limit:HH:mm:ss}; deixando com ele.");
		return true;
	}
    
    /// <summary>
    /// Registering with PerformanceManager adds this instance to Operations, which the static
    /// ReloadWaitingTasks walks. The lastTime write is waited on, so the constructor blocks on the
    /// database and throws if the write fails.
    /// </summary>
    public BaseMethodOperation(INewCoverMachine method)
    {
        
        SingletonPattern<PerformanceManager>.Instance.Register(this);
        _method = method;
        string waintingCollection = $"methods/{_method.MethodName}/waiting-tasks";
        string processingCollection = $"methods/{_method.MethodName}/processing-tasks";

       
        SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Document($"methods/{_method.MethodName}").SetFieldsAsync(new { lastTime =JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now)}).Wait();
        
        _waitingTasksCollection = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection(waintingCollection);
        _processingTasksCollection = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection(processingCollection);


    }

    /// <summary>
    /// Runs on a thread-pool thread every TIME_RENEW_LISTENER, alongside Execute's own 10-minute
    /// renewal. Errors are logged so they do not escape the timer callback.
    /// </summary>
    private void OnTimedEvent(Object source, ElapsedEventArgs e)
    {
        SelrivoDebugger.Instance.Log(1010, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " Acionou o timer  em Solve customer operation ");
        try
        {
            RenewListeners().Wait();
        }
        catch (Exception exception)
        {
            SelrivoDebugger.Instance.Log(1010, exception.Message);
        }
    }

    /// <summary>
    /// Blocks the caller while _isRunning is true. Processing tasks are reloaded before the
    /// listener starts, so tasks already in processing-tasks get monitors before more are moved
    /// there.
    /// </summary>
    public void Execute()
	{
        _timer = new System.Timers.Timer(MongoConstants.TIME_RENEW_LISTENER);

        // Hook up the Elapsed event for the timer. 
        _timer.Elapsed += OnTimedEvent;

        _timer.AutoReset = true;
        _timer.Enabled = true;
        _isRunning = true;
        SelrivoDebugger.Instance.Log(1010, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") +" Executando " + ToString());
        _isRunning = true;
		
		ReloadProcessingTasks().Wait( );
		
        RenewListeners().Wait();

        // MinValue makes the first pass of the loop renew again at once; after that, renewal
        // happens every 10 minutes.
        var lastTimeRenewLsiteners = DateTime.MinValue;
        
        while (_isRunning)
        {
            if (lastTimeRenewLsiteners < DateTime.Now)
            {
                RenewListeners().Wait();
                lastTimeRenewLsiteners = DateTime.Now.AddMinutes(10);
            }


            if (_nextClaimRecheck != DateTime.MaxValue && _nextClaimRecheck < DateTime.Now)
			{
				// Reset before reloading, so that SkipClaimed calls made during the reload can set
				// a fresh recheck for claims still held.
				_nextClaimRecheck = DateTime.MaxValue;
				try
				{
					ReloadProcessingTasks().Wait();
					ReloadWaitingTasks().Wait();
				}
				catch(Exception ex)
				{
					SelrivoDebugger.Instance.Log(1010, ex.Message);
				}
			}
            Thread.Sleep(1000);
		}

        // The timer is disabled first so OnTimedEvent cannot attach a new listener.
        // RenewListeners(true) then stops the listener without replacing it, and only after that
        // are the tracked processes killed.
        _timer.Enabled = false;
        _waitingTasksListener?.StopAsync().Wait();
        RenewListeners(true).Wait();
        KillAllCoverProcess();
	}


        async Task RenewListeners( bool stop = false )
                            {
                                // Uma renovacao por vez: o timer e o loop podem se sobrepor.
                                if (_isRenewing) return;
                                _isRenewing = true;
                                // A failed stop is logged and a new listener is still attached,
                                // unless stop is true, which leaves _waitingTasksListener null.
                                if (_waitingTasksListener != null)
                                {
                                    try
                                    {
                                        var oldListener = _waitingTasksListener;   // nulo antes do await: as threads do handler nao tentam
                                        _waitingTasksListener = null;              // cancelar um token de um listener ja morto
                                        await oldListener.StopAsync();
                                    }
                                    catch (Exception e)
                                    {
                                        SelrivoDebugger.Instance.Log(112, e.Message);
                                    }
                                }

                                if (!stop)
                                {
                                    _waitingTasksListener =  _waitingTasksCollection.Listen(querySnapshot => WaitingTasksArrivedTasksArrived(querySnapshot));
                                
                                }

                                _isRenewing = false;
                            }

        
        async void WaitingTasksArrivedTasksArrived(IQuerySnapshot querySnapshot)
        {
            SelrivoDebugger.Instance.Log(600, _method.Name + "  Entrou em private async void WaitingTasksArrivedTasksArrived(IQuerySnapshot querySnapshot)");
            // Free memory is read once per snapshot; each task accepted lowers it for the next one.
            var freeMemory = SingletonPattern<PerformanceManager>.Instance.GetFreeMemory();
            var refresh = false;
            // The moves are awaited, so refresh is read after they finish.
            try
            {
                // Each lambda runs synchronously up to its first await, the SetAsync below. The
                // memory checks therefore happen one document at a time in snapshot order, each
                // seeing the freeMemory and refresh left by the one before.
                await Task.WhenAll(querySnapshot.Documents.ToList().Select(async doc =>
                {
                    var task = doc.ToDictionary();
                    long memoryRequired = 0;
                    // A task without a memory field counts as needing 0.
                    if (task.ContainsKey("memory"))
                    {
                        memoryRequired = Convert.ToInt64(task["memory"]);
                    }
                    SelrivoDebugger.Instance.Log(600, _method.Name);
                    task.ToList().ForEach(a =>
                    {
                        SelrivoDebugger.Instance.Log(600, a.Key+":"+a.Value?.ToString()??"");
                    });
                    SelrivoDebugger.Instance.Log(600, "Free memory : "+freeMemory);
                    SelrivoDebugger.Instance.Log(600, "PerformanceManager.Instance.FreeMemoryRequired : "+  SingletonPattern<PerformanceManager>.Instance.FreeMemoryRequired  );
                    if (SkipClaimed(task, doc.Id)) return;
					// A task is accepted when the memory left after it exceeds FreeMemoryRequired,
					// or, when nothing is being monitored, as the first task of this snapshot.
					// Example: free 8000, FreeMemoryRequired 4000. A task needing 3000 leaves 5000
					// and is accepted. A next one needing 2000 would leave 3000 and is rejected,
					// since refresh is now true.
					if (freeMemory - memoryRequired > SingletonPattern<PerformanceManager>.Instance.FreeMemoryRequired || (_executionList.Count == 0 && !refresh))
                    {
                        SelrivoDebugger.Instance.Log(600,  "Passando para processamento");
                        freeMemory -= memoryRequired;
                        refresh = true;
                        // Copying into processing-tasks before deleting from waiting-tasks means a
                        // failure between the two leaves the task in both collections rather than
                        // in neither.
                        await _processingTasksCollection.Document(doc.Id).SetAsync(doc.ToDictionary());
                        await _waitingTasksCollection.Document(doc.Id).DeleteAsync();
                    }
                    else
                    {
                        SelrivoDebugger.Instance.Log(600,  "Não foi aceito para processar agora");
                    }
                
                }));
                if (refresh)
                {
                    // Monitors for the moved tasks start only through this reload, which runs only
                    // when at least one task was moved.
                    await ReloadProcessingTasks();
                }
            }
            catch (Exception e)
            {
                // async void: uma falha que escapasse daqui derrubaria o processo.
                SelrivoDebugger.Instance.Log(1010, e.Message);
            }
        }
        
        /// <summary>
        /// Receives the whole processing-tasks snapshot each time. Tasks that already have a
        /// monitor are skipped through _executionList, so repeated reloads do not launch a task
        /// twice; once _isRunning is false, it stops at the next document.
        /// </summary>
        public void ProcessTasksArrived(IQuerySnapshot querySnapshot)
        {
            SelrivoDebugger.Instance.Log(600, $"Sinalizou ProcessTasksArrived dados em {_method.MethodName}" );
			

            foreach (var queryResult in querySnapshot.Documents)
            {
				if(!_isRunning)
				{
					//Este servico foi desligado
					return;
				}
			   var status = queryResult.GetValue<int>("status");
               if (SkipClaimed(queryResult.ToDictionary(), queryResult.Id)) continue;
               SelrivoDebugger.Instance.Log(1001,
                "Chegou uma tarefa "+queryResult.Id+" nova para "+_method.MethodName);
			   bool alreadyTracked = false;
			   lock(_executionList)
			   {
					if(_executionList.Contains(queryResult.Id))
					{
						alreadyTracked = true;
					}
					else
					{
						_executionList.Add(queryResult.Id);
					}
			   }
               var id = queryResult.Id;
               var task = queryResult.ToDictionary();
				
               if (!alreadyTracked)
               {
					SelrivoDebugger.Instance.Log(1000,
					"Chegou uma tarefa  não registrada "+queryResult.Id+" nova para "+_method.MethodName);

				 // The monitor runs on the thread pool, so this method returns without waiting for
				 // any process.
				 Task.Run(async () =>
				 {
					try
					{
                        // The slot from CoverProcessLimiter is held through WaitForExit and given
                        // back when the using block disposes it.
                        using (await CoverProcessLimiter.AcquireAsync())
                        {
							string entityPath = $"{_method.MethodName} {id}";

                            bool alreadyRunning;
                            // Attaches to a process already running for this method and id instead
                            // of starting another. A null result becomes an exception that the
                            // catch below logs.
                            Process process = CoverProcessLauncher.StartOrAttach(_method.MethodName, id, out alreadyRunning);
                            if (process == null) throw new InvalidOperationException("CoverProcess nao encontrado nesta maquina.");

                            SelrivoDebugger.Instance.Log(1000, alreadyRunning
                                ? $"Somente monitorando processo {_method.MethodName}  {entityPath}. Pois ja estava rodando"
                                : "Iniciando um novo processo  "+_method.MethodName+"  "+entityPath);
							process.WaitForExit();
							
							// Any non-zero exit code counts as a failure (-1 reads back as 255 on Linux). The error flag is set
							// once the count is already above MAX_COVER_RETRY; until then the task
							// stays for a retry.
							if(process.ExitCode != 0)
							{
								//Ocorreu um erro
								if(_errorCounts.ContainsKey(id))
								{
                                    // Example with MAX_COVER_RETRY 3: failures one to four leave
                                    // counts 1 to 4. The fifth failure finds 4 > 3 and sets error;
                                    // later failures set it again, since the count stops rising.
                                    if (_errorCounts[id] > BetsConstants.MAX_COVER_RETRY)
                                    {
                                        await _processingTasksCollection.Document(id).SetFieldsAsync(new { error = true });
                                    }
                                    else
                                    {
                                        _errorCounts[id] += 1;
                                  
                                    }
								}
								else
								{
                                    _errorCounts[id] = 1;
                                   
								}
                                
                            }
                            
                            
                            SelrivoDebugger.Instance.Log(1000, "Saiu do processo "+queryResult.Id+" nova para "+_method.MethodName);
						}
					}
					catch (Exception e)
					{
						SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $" Erro em {_method.MethodName} {e.Message}");
					}
					// The id is removed whether the process succeeded, failed or never started, so
					// the reload below can monitor it again while it remains in processing-tasks.
					lock(_executionList)
					{
						_executionList.Remove(id);
					}
					// After a 2-second pause both queues are reloaded. Processing-tasks is
					// reloaded to relaunch a task still listed there, and the waiting-tasks of
					// every operation so they can take up tasks now that this process has ended.
					Thread.Sleep(2000);
					//Aciona um novo ciclo
					ReloadProcessingTasks().Wait();
					ReloadWaitingTasks().Wait();
				 
				 
				 });
               }
               else
               {
					SelrivoDebugger.Instance.Log(1001,
                    $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} Ignorando a tarefa "+queryResult.Id+" nova para "+_method.MethodName ); 
               }

           
            }
        }
        
        /// <summary>
        /// Finds each tracked task's process by a command line that ends with "MethodName id" and
        /// kills the first match.
        /// </summary>
        void KillAllCoverProcess()
        {
            const string processName = "CoverProcess";
            // Sob o mesmo lock das threads de monitor, que tiram o id da lista quando o processo sai.
            lock (_executionList)
            {
                // The space before textToFind makes the method name match as a whole word. With
                // MethodName Cover and id 7, a command line ending in BigCover 7 does not match,
                // while one ending in Cover 7 does.
                _executionList.ForEach(id =>
                {

                    string textToFind =_method.MethodName + " "+id;
                    var processos = Process.GetProcesses().Where(x => x.ProcessName.IndexOf(processName) == 0).ToList();
                        
                    Process process = null;
                    if (processos.Where(x=>x.ProcessName.IndexOf(processName) == 0 && x.GetCommandLine().TrimEnd().EndsWith(" " + textToFind)).Any())
                    {
                        process = processos.Where(x=>x.ProcessName.IndexOf(processName) == 0 && x.GetCommandLine().TrimEnd().EndsWith(" " + textToFind)).FirstOrDefault();
                            
                    
                    }
                    SelrivoDebugger.Instance.Log(1000, $"Processo ativos: {processos.Count}   ");
                    process?.Kill();
                        
                
                
                });
                // Monitor threads woken by the kills wait on this lock, so their later Remove
                // calls find the list already empty.
                _executionList.Clear();
            }
        }
        public void CheckMemory()
        {
            const string processName = "CoverProcess";
            var processs = Process.GetProcesses().Where(x => x.ProcessName.IndexOf(processName) == 0).ToList();
            long memorySum = 0;
            processs.ForEach(process =>
            {
                memorySum = memorySum + process.WorkingSet64;
            });
            // Working sets of processes whose name starts with CoverProcess are summed and turned
            // into MB by integer division. The average is 0 when none run; for example, 3
            // processes totalling 1500 MB average 500. The value -1 marks that the GC memory
            // figure could not be read.
            var mem = memorySum / (1024 * 1024);// mb
            var memAverage = (processs.Count == 0 ? 0 : mem / (processs.Count));// mb
            long availableMemory = 0;
            try
            {
                availableMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);// mb
            }
            catch
            {
                availableMemory = -1;
            }
            SelrivoDebugger.Instance.Log(1000, $"CoverProcess: {processs.Count} vivos, {CoverProcessLimiter.InUse} de teto {CoverProcessLimiter.Limit}; working set {mem} MB, media {memAverage} MB; " + $"memoria disponivel ao processo {availableMemory} MB");
        }
        
       async  Task ReloadProcessingTasks()
        {
            var snapshot = await _processingTasksCollection.GetSnapshotAsync();
            // ProcessTasksArrived hands each new task to Task.Run, so this returns before any
            // process ends.
            ProcessTasksArrived(snapshot);
        }

        /// <summary>
        /// Static: reloads the waiting tasks of every registered operation, not only this one. The
        /// snapshots are awaited, so a failed read reaches the caller; each operation then moves its
        /// tasks on its own, after the returned task ends.
        /// </summary>
        static async Task ReloadWaitingTasks()
        {
            await Task.WhenAll(SingletonPattern<PerformanceManager>.Instance.Operations.Select(async operation =>
            {
                var snapshot = await operation._waitingTasksCollection.GetSnapshotAsync();
                operation.WaitingTasksArrivedTasksArrived(snapshot);
            }));
        }
        
        async Task Solve2(String id,Dictionary<string,object> task,  string path)
        {
            while (true)
            {
                SelrivoDebugger.Instance.Log(1010, $"{id}");
                Thread.Sleep(500);
            }

        }

        /// <summary>
        /// Serializes the solution values as strings into an in-memory stream and uploads it under
        /// filename; upload errors are logged, not thrown.
        /// </summary>
        void Save(List<UInt128> solution, string filename)
        {

           
            var memoryStream = new MemoryStream();
            SelrivoFormatter formatter = new SelrivoFormatter();
            formatter.Serialize(memoryStream, ConvertUtil.ListUI128ToListString( solution));
           
            IStorage storage = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Storage;
            try
            {
                storage.UploadObject(filename, "application/octet-stream",memoryStream );
            }
            catch (Exception e)
            {
                SelrivoDebugger.Instance.Log(1010, e.Message);
            }
            

        }
        
}
