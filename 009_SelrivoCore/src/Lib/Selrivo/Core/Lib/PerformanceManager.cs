using Selrivo.Core.Lib.Operations;

namespace Selrivo.Core.Lib
{
    /// <summary>
    /// Operações de método registradas nesta máquina e a memória livre (em MB, a mesma unidade do
    /// campo memory das tarefas).
    /// </summary>
    public class PerformanceManager
    {
        public List<BaseMethodOperation> Operations { get; } = new List<BaseMethodOperation>();

        /// <summary>Reserva de memória (MB) que deve continuar livre.</summary>
        public long FreeMemoryRequired { get; } = 512;

        public void Register(BaseMethodOperation operation)
        {
            lock (Operations)
                Operations.Add(operation);
        }

        public long GetFreeMemory()
        {
            var info = GC.GetGCMemoryInfo();
            return (info.TotalAvailableMemoryBytes - info.MemoryLoadBytes) / (1024 * 1024);
        }
    }
}
