using System;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Teto de concorrência no spawn do desdobramento destacado.
///
/// O teto vem da configuração (<c>MaxCoverProcesses</c>); ausente ou <c>0</c>, sai da máquina:
/// Min(CPU − 1, memória disponível × 0,75 ÷ orçamento por filho), com piso em 1. O orçamento por filho vem de
/// <c>CoverProcessMemoryBudgetMB</c> (padrão 512 MB).
/// </summary>
public static class CoverProcessLimiter
{
    private const int DefaultMemoryBudgetMB = 512;

    /// <summary>
    /// The limit is worked out once per process; later configuration changes are not picked up.
    /// </summary>
    private static readonly Lazy<int> _limit = new Lazy<int>(Resolve);
    /// <summary>
    /// The semaphore starts full, with Limit free slots.
    /// </summary>
    private static readonly Lazy<SemaphoreSlim> _slots = new Lazy<SemaphoreSlim>(() => new SemaphoreSlim(Limit, Limit));

    /// <summary>
    /// Desdobramentos simultâneos permitidos nesta máquina.
    /// </summary>
    public static int Limit => _limit.Value;

    /// <summary>
    /// Reading InUse creates the semaphore and resolves the limit if neither exists yet.
    /// </summary>
    public static int InUse => Limit - _slots.Value.CurrentCount;

    /// <summary>
    /// Espera a vez de lançar um CoverProcess. O chamador segura a vaga até o processo terminar (ou já ter
    /// desistido).
    /// </summary>
    public static async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        var slots = _slots.Value;

        // Only a log hint; another caller can take the last slot between this check and the wait.
        if(slots.CurrentCount == 0)
        {
            SelrivoDebugger.Instance.Log(1000,
                $"Teto de CoverProcess atingido ({Limit} em uso); a tarefa espera vaga.");
        }

        // On cancellation this throws and no slot is taken or returned.
        await slots.WaitAsync(cancellationToken);
        return new Slot(slots);
    }

    private static int Resolve()
    {
        LanlaRiaSettings? settings = SingletonPattern<LanlaRiaConfig>.Instance?.Settings;
        int declared = settings?.MaxCoverProcesses ?? 0;
        if(declared > 0)
        {
            SelrivoDebugger.Instance.Log(1000, $"Teto de CoverProcess declarado em configuracao: {declared}");
            return declared;
        }

        // Leaves one core free; on a single-core machine it is still 1.
        int estimated = Math.Max(1, Environment.ProcessorCount - 1);

        int budget = settings?.CoverProcessMemoryBudgetMB ?? 0;
        if (budget <= 0)
        {
            budget = DefaultMemoryBudgetMB;
        }

        long availableMB = 0;

        try
        {
            availableMB = GC
                .GetGCMemoryInfo()
                .TotalAvailableMemoryBytes / (1024L * 1024L);
        }
        catch (Exception ex)
        {
            SelrivoDebugger.Instance.LogError(
                "Nao foi possivel ler a memoria disponivel ao processo; o teto sai so' pela CPU",
                ex);
        }

        if(availableMB <= 0)
        {
            SelrivoDebugger.Instance.Log(1000,
                $"Teto de CoverProcess: {estimated} (CPU {Environment.ProcessorCount}; memoria indisponivel)");
            return estimated;
        }

        // Keeps 75% of the available memory: 8192 MB gives 6144 usable, so with 512 MB per child
        // byMemory is 12; on 8 CPUs the limit is Min(7, 12) = 7.
        long usableMB = availableMB - availableMB / 4;
        int byMemory = (int)Math.Max(1L, usableMB / budget);

        int limit = Math.Max(1, Math.Min(estimated, byMemory));
        SelrivoDebugger.Instance.Log(1000,
            $"Teto de CoverProcess: {limit} " +
            $"(CPU {Environment.ProcessorCount} -> {estimated}; " +
            $"memoria {availableMB} MB, utilizavel {usableMB} MB, " +
            $"orcamento {budget} MB -> {byMemory})");

        return limit;
    }

    private sealed class Slot : IDisposable
    {
        private SemaphoreSlim? _slots;

        public Slot(SemaphoreSlim slots)
        {
            _slots = slots;
        }

        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent: a second Dispose finds null and releases
        /// nothing, so a slot is never returned twice.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Exchange(ref _slots, null)?.Release();
    }
}
