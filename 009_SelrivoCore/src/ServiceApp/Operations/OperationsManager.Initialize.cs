/*
 * Builds this machine's operations once from the configured operation names. Roles are applied
 * first, then each configured operation is created through TryCreateOperation, and localCache is
 * created regardless of configuration. Cover method operations are created only when the
 * CoverProcess executable is available. The hook client is attached only when the launcher's named
 * mutex already exists.
 */
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Management;
using Selrivo.Core.Lib.Operations;
using System.Threading;

namespace Selrivo.Core.Results.Context
{
}

namespace Selrivo.Core.ServiceApp.Operations
{
    public partial class OperationsManager
    {
        /// <summary>
        /// Cria as operações que esta máquina executa (ServerConfigurationStore.EffectiveOperations),
        /// aplica os papéis da configuração e liga o gancho do inicializador, se ele existir.
        /// </summary>
        private void Initialize()
        {
            // The flag is set before anything is created, so a second call returns at once even if
            // the first one threw partway.
            if (_initialized) return;
            _initialized = true;

            // The set is case-insensitive, so a configured "Online" still matches "online".
            var operations = new HashSet<string>(ServerConfigurationStore.EffectiveOperations, StringComparer.OrdinalIgnoreCase);
            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Operacoes configuradas: " + string.Join(", ", operations));
            // Roles are applied before any operation is created, whether or not "online" is
            // configured.
            OnLineOperatation.ApplyRoles(ServerConfigurationStore.Current);

            if (operations.Contains("online")) TryCreateOperation("online", () => _onLineOperatation = new OnLineOperatation());
            if (operations.Contains(ServerOperations.SignalR)) TryCreateOperation(ServerOperations.SignalR, () => _signalROperatation = new SignalROperatation());
            if (operations.Contains(ServerOperations.CleanTrash)) TryCreateOperation(ServerOperations.CleanTrash, () => _cleanTrashOperatation = new CleanTrashOperatation());
            if (operations.Contains("fixErros")) TryCreateOperation("fixErros", () => _fixErrosOperatation = new FixErrosOperatation());
            if (operations.Contains("estatisticas")) TryCreateOperation("estatisticas", () => _statisticsOperatation = new StatisticsOperatation());
            // A junção dos métodos não tem operação própria: anda com as tarefas dos clientes.
            if (operations.Contains("clientes")) TryCreateOperation("clientes", () => { _solveCustomerOperation = new SolveCustomersOperation(); _solveJoinMethodOperation = new SolveOperation(); });
            if (operations.Contains("cleanGhosts")) TryCreateOperation("cleanGhosts", () => _cleanGhostOperatation = new CleanGhostsOperatation());
            if (operations.Contains(ServerOperations.Resultados)) TryCreateOperation(ServerOperations.Resultados, () => _updateResultsOperatation = new UpdateResultsOperatation());
            // Always created, whatever the configuration lists.
            TryCreateOperation("localCache", () => _localCacheOperatation = new LocalCacheOperatation());

            // Os métodos de desdobramento só existem onde há o CoverProcess.
            var methods = ServerOperations.EnabledCoverMethods(operations);
            // When the executable is missing, its expected path is logged and the list is cleared,
            // so none of the six method operations below is created.
            if (methods.Count > 0 && !CoverProcessLauncher.IsAvailable())
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "CoverProcess nao encontrado em " + CoverProcessLauncher.ResolveExePath() + ": os metodos de desdobramento nao sobem.");
                methods.Clear();
            }
            // Each method code maps to an operation name, for example GreeAlg to greedy and
            // ImpCust to import.
            if (methods.Contains("GreeAlg")) TryCreateOperation("greedy", () => _greedyMethodOperation = new GreedyMethodOperation());
            if (methods.Contains("SimAnn")) TryCreateOperation("simulated", () => _simulatedAnnealingOperation = new SimulatedAnnealingOperation());
            if (methods.Contains("MetLin")) TryCreateOperation("linear", () => _linearMethodOperation = new LinearMethodOperation());
            if (methods.Contains("MetRenvitia")) TryCreateOperation("renvitia", () => _renvitiaMethodOperation = new RenvitiaMethodOperation());
            if (methods.Contains("MetInvRenvitia")) TryCreateOperation("splotoinv", () => _renvitiaInverseMethodOperation = new RenvitiaInverseMethodOperation());
            if (methods.Contains("ImpCust")) TryCreateOperation("import", () => _importMethodOperation = new ImportCoverMethodOperation());

            // Sem o inicializador segurando o mutex, o gancho derrubaria o processo na sua thread.
            if (Mutex.TryOpenExisting(_HOOK_NAME, out var launcher))
            {
                // The handle only shows that the mutex exists and is released at once. The client
                // then connects by the same name and subscribes HookClientOnOnHangerQuit to
                // OnHangerQuit.
                launcher.Dispose();
                _hookClient = new InterProcHookClient(_HOOK_NAME);
                _hookClient.OnHangerQuit += HookClientOnOnHangerQuit;
            }
        }
    }
}
