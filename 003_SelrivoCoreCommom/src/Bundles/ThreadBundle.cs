using System.Net;
using System.Threading;

namespace Selrivo.Core.Commom.Bundles
{
    /// <summary>
    /// Limites do pool de threads e das conexões HTTP do processo.
    /// </summary>
    public class ThreadBundle
    {
        public static void Setup()
        {
            // SetMaxThreads refuses values below the processor count and returns false without
            // throwing.
            ThreadPool.SetMaxThreads(100, 100);
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.MaxServicePoints = 100;
            // The value is in milliseconds: 300000 ms = 5 minutes.
            ServicePointManager.MaxServicePointIdleTime = 300000; // 5 minutos
        }
    }
}
