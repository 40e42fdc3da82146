/*
 * Runs a long-lived service that starts one polling loop per configured operation on a shared
 * ExecutionPool and keeps them running until a stop request. Execute calls Initialize, then queues
 * a loop for each operation field that is non-null; each loop checks in with the ThreadsMonitor
 * singleton under a string key, runs the operation's Execute once, reports any exception to the
 * monitor and the debugger log under the same key, and pauses before the next pass. One last pool
 * task runs no operation and only logs the pool's active count. HookClientOnOnHangerQuit sets the
 * shared _stop flag and signals _event, which lets the loops exit after their current pass.
 * Execute then waits for the pool, stops the monitor and logs completion.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Management;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Commom.Threading;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Lib;
using Selrivo.Core.Lib.Operations;
using Selrivo.Core.Results.Context;
using System;
using System.Threading;

namespace Selrivo.Core.ServiceApp.Operations
{
    public partial class OperationsManager
    {
        public const string _HOOK_NAME = @"Local\__RENVITIA_SERV__";
        /// <summary>
        /// These TimeSpan values hold times of day as offsets from midnight: 08:00 and 18:00 here,
        /// and 06:00 and 07:00 in the next two.
        /// </summary>
        private static readonly TimeSpan _STORE_OPEN_TIME = new TimeSpan(8, 0, 0);
        private static readonly TimeSpan _STORE_CLOSE_TIME = new TimeSpan(18, 0, 0);
        private static readonly TimeSpan _START_ANALYTICS_PRODUCT_PRICE_TIME = new TimeSpan(6, 0, 0);
        private static readonly TimeSpan _END_ANALYTICS_PRODUCT_PRICE_TIME = new TimeSpan(7, 0, 0);
        /// <summary>
        /// TimeoutChecker instances are built with fixed periods: one hour here, 40 minutes on the
        /// next line and three hours for the field after _event.
        /// </summary>
        private readonly TimeoutChecker _analyticsTimeout = new TimeoutChecker(TimeSpan.FromHours(1));
        private readonly TimeoutChecker _analyticsProductPriceTimeout = new TimeoutChecker(TimeSpan.FromMinutes(40));
        /// <summary>
        /// Created unsignalled. The SignalR and customer loops wait on it for at most one second
        /// between passes, so Set lets a waiting loop skip the rest of its pause. Because it is an
        /// AutoResetEvent, one Set releases only a single waiting thread and then resets, so the
        /// other loop may still wait out its full second.
        /// </summary>
        private readonly AutoResetEvent _event = new AutoResetEvent(false);
        private readonly TimeoutChecker _syncMercadoPagoTimeout = new TimeoutChecker(TimeSpan.FromHours(3));
        private InterProcHookClient _hookClient;
        private bool _initialized;
        /// <summary>
        /// Shared stop flag read by every pool loop at the top of each pass. Once it is true, each
        /// loop exits after finishing its current Execute and pause.
        /// </summary>
        private bool _stop;
        private DateTime _nextMinAnalyticsProductPrice;
        /// <summary>
        /// Most of the operation fields below drive one loop in Execute when they are non-null
        /// after Initialize. A null field means no loop is queued for that operation.
        /// </summary>
        private SolveCustomersOperation _solveCustomerOperation;
        private SolveOperation _solveJoinMethodOperation;
        private GreedyMethodOperation _greedyMethodOperation;
        private LinearMethodOperation _linearMethodOperation;
        private RenvitiaMethodOperation _renvitiaMethodOperation;
        private RenvitiaInverseMethodOperation _renvitiaInverseMethodOperation;
        private ImportCoverMethodOperation _importMethodOperation;
        private SimulatedAnnealingOperation _simulatedAnnealingOperation;
        private StatisticsOperatation _statisticsOperatation;
        private UpdateResultsOperatation _updateResultsOperatation;
        private SignalROperatation _signalROperatation;
        private BackupOperatation _testOperation;
        private FixErrosOperatation _fixErrosOperatation;
        private CleanGhostsOperatation _cleanGhostOperatation;
        private OnLineOperatation _onLineOperatation;
        private CleanTrashOperatation _cleanTrashOperatation;
        private LocalCacheOperatation _localCacheOperatation;

        /// <summary>
        /// Handles the hook client's quit notification. _stop is set before _event is signalled so
        /// that a loop woken by the event re-checks its while condition and finds the flag already
        /// true. Loops pausing with Thread.Sleep notice the flag only after their current pause
        /// ends.
        /// </summary>
        private void HookClientOnOnHangerQuit(object sender, EventArgs eventArgs)
        {
            _stop = true;
            _event.Set();
            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Finalizando processo...");
        }

        /// <summary>
        /// Runs one creation delegate and logs, rather than rethrows, any exception together with
        /// the operation's name, so one failing operation does not stop the others from being
        /// created. If create throws before assigning its field, that field keeps its previous
        /// value, and a null field makes Execute skip that operation's loop.
        /// </summary>
        private void TryCreateOperation(string operationName, Action create)
        {
            try
            {
                create();
            }
            catch (Exception ex)
            {
                SelrivoDebugger.Instance.LogError($"Falha ao criar a operacao '{operationName}'", ex);
            }
        }

        /// <summary>
        /// Blocks the calling thread for the life of the service. Initialize must run before the
        /// null checks below, because those checks decide which loops are queued.
        /// </summary>
        public void Execute()
        {
            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Inicializando Daemon");

            Initialize();

            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Inicializando Pool");
            // All operation loops and the final status loop are queued on this one pool. Depending
            // on which fields are set, that is up to 16 operation loops plus the status loop.
            var pool = new ExecutionPool(20, 1);

            // Pattern shared by the loops below: check in with ThreadsMonitor under a fixed key,
            // run the operation once, and on any exception notify the monitor under the same key
            // and log it, so a failed pass never ends the loop. When editing a loop, keep the key
            // identical in Check and NotifyException.
            if (_signalROperatation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {

                        try
                        {
                            // The span passed to Check differs by loop: five minutes for most
                            // loops and thirty minutes for the local cache loop.
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_signalROperatation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando Tarefa SignalR...");
                            _signalROperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_signalROperatation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando SignalR ...");
                        // Waiting on _event instead of sleeping lets a stop request cut this
                        // one-second pause short.
                        _event.WaitOne(TimeSpan.FromSeconds(1));
                    }
                });

            // The monitor key here is "_solveCustomersOperation", which is not the field's name.
            // Anything that looks this loop up in the monitor must use this exact string.
            if (_solveCustomerOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_solveCustomersOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Iniciando Tarefas dos clientes...");
                            _solveCustomerOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_solveCustomersOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO tarefa dos clientes:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando  Tarefas dos clientes...");
                        _event.WaitOne(TimeSpan.FromSeconds(1));
                    }
                });

            if (_solveJoinMethodOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        // Unlike the other loops, Check runs before the try block here, so an
                        // exception it throws is neither caught nor reported by this loop's
                        // handler.
                        SingletonPattern<ThreadsMonitor>.Instance.Check("_solveJoinMethodOperation", TimeSpan.FromMinutes(5));

                        try
                        {
                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando join method ...");
                            _solveJoinMethodOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_solveJoinMethodOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO Join method:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando join method ...");
                        // Thread.Sleep is not interrupted by _event. After a stop request, this
                        // loop can take the rest of its current Execute plus up to five seconds to
                        // exit.
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Same five-second cycle as the join loop; only the operation, its key and its log
            // text differ.
            if (_greedyMethodOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_greedyMethodOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando greed method ...");
                            _greedyMethodOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_greedyMethodOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO Greed method :\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando greed method ...");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Follows the shared pattern with a five-second pause between passes.
            if (_simulatedAnnealingOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_simulatedAnnealingOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando  simulated method ...");
                            _simulatedAnnealingOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_simulatedAnnealingOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO simulated method:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando simulated method...");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Follows the shared pattern with a five-second pause between passes.
            if (_linearMethodOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_linearMethodOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando  linear method ...");
                            _linearMethodOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_linearMethodOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO linear method:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando linear method...");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Follows the shared pattern with a five-second pause between passes.
            if (_renvitiaMethodOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_renvitiaMethodOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando  renvitia metodo ...");
                            _renvitiaMethodOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_renvitiaMethodOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO renvitia metodo:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando renvitia metodo...");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Follows the shared pattern with a five-second pause between passes.
            if (_renvitiaInverseMethodOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_renvitiaInverseMethodOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando  renvitia inverso metodo ...");
                            _renvitiaInverseMethodOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_renvitiaInverseMethodOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO renvitia inverso  metodo:\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando renvitia inverso metodo...");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Follows the shared pattern with a five-second pause between passes. The log text
            // uses the field name itself.
            if (_importMethodOperation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_importMethodOperation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando  _importMethodOperation  ...");
                            _importMethodOperation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_importMethodOperation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO _importMethodOperation :\r\n" + ex);
                        }

                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Aguardando _importMethodOperation ...");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            if (_updateResultsOperatation != null)
                pool.Execute(() =>
                {
                    // The start message is logged once when this task begins, not on every pass as
                    // most loops do.
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando atualizar resultados ...");

                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_updateResultsOperatation", TimeSpan.FromMinutes(5));
                            _updateResultsOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_updateResultsOperatation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO atualizar resultadoss:\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // No start message is logged on each pass here; only errors reach the log.
            if (_statisticsOperatation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_statisticsOperatation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando relatorios estatisticos ...");
                            _statisticsOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_statisticsOperatation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO relatorios estatisticos :\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Five-second cycle. The monitor key and log text use the field name unchanged.
            if (_fixErrosOperatation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_fixErrosOperatation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando relatorios _fixErrosOperatation ...");
                            _fixErrosOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_fixErrosOperatation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO relatorios _fixErrosOperatation :\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // Five-second cycle, keyed by the field name.
            if (_cleanGhostOperatation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_cleanGhostOperatation", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando relatorios _cleanGhostOperatation ...");
                            _cleanGhostOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_cleanGhostOperatation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO relatorios _cleanGhostOperatation :\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });

            // This loop runs on a shorter three-second cycle.
            if (_onLineOperatation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_onLineOperatation", TimeSpan.FromMinutes(5));

                            // This start message uses the numeric code -10 rather than
                            // ErrorCode.NotTreated, which the error message below still uses.
                            SelrivoDebugger.Instance.Log(-10, $"Iniciando  _onLineOperatation ...");
                            _onLineOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_onLineOperatation", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO  _onLineOperatation :\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(3));
                    }
                });

            // This has the shortest Thread.Sleep cycle of all the loops: one second, under the key
            // "_cleanTrash" rather than the field name.
            if (_cleanTrashOperatation != null)
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_cleanTrash", TimeSpan.FromMinutes(5));

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Iniciando  _cleanTrash ...");
                            _cleanTrashOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_cleanTrash", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO  _cleanTrash :\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                });

            if (_localCacheOperatation != null)
            {
                pool.Execute(() =>
                {
                    while (!_stop)
                    {
                        try
                        {

                            // The thirty-minute span is six times the five minutes used elsewhere.
                            // The key is "_localCache", and no start message is logged on each
                            // pass.
                            SingletonPattern<ThreadsMonitor>.Instance.Check("_localCache", TimeSpan.FromMinutes(30));

                            _localCacheOperatation.Execute();
                        }
                        catch (Exception ex)
                        {
                            SingletonPattern<ThreadsMonitor>.Instance.NotifyException("_localCache", ex);

                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO  _localCache :\r\n" + ex);
                        }

                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                });
            }

            // Status loop: it runs no operation and does not check in with ThreadsMonitor; it only
            // reports pool.ActiveCount once per second at most.
            pool.Execute(() =>
            {
                // time holds the moment of the next periodic report. Starting it at now makes the
                // first pass report once the clock has moved on, and starting lastCount at 0 makes
                // any non-zero first count report as well.
                DateTime time = DateTime.Now;
                int lastCount = 0;

                while (!_stop)
                {
                    int count = pool.ActiveCount;

                    // Reports when the scheduled minute has passed or the count has changed since
                    // the previous pass. Example: a report at 10:00:00 sets time to 10:01:00; if
                    // ActiveCount drops from 17 to 16 at 10:00:30, the change triggers a report
                    // and moves the next periodic report to 10:01:30.
                    if (time < DateTime.Now || count != lastCount)
                    {
                        SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Server Rodando " + count);
                        time = DateTime.Now.AddMinutes(1);
                    }

                    // lastCount is updated on every pass, not only when reporting, so a change in
                    // the count is logged once rather than on every following second.
                    lastCount = count;

                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            });

            // Execute stays here until the pool's tasks finish. The loops' normal exit is _stop
            // turning true, after which each loop ends its current pass and pause.
            pool.WaitForEnd();

            // The monitor is stopped only after WaitForEnd returns, so a finished loop is no
            // longer calling Check or NotifyException on it.
            SingletonPattern<ThreadsMonitor>.Instance.Stop();

            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Processo finalizado!!!");
        }
    }
}
