namespace Selrivo.Core.Commom.Threading
{
    /// <summary>
    /// Executa cada ação numa thread própria (os laços das operações não devolvem a thread), com no
    /// máximo <c>maxThreads</c> ao mesmo tempo; as que passarem do teto esperam uma vaga.
    /// </summary>
    public class ExecutionPool
    {
        private readonly SemaphoreSlim _slots;
        private readonly List<Thread> _threads = new List<Thread>();
        private int _active;

        public ExecutionPool(int maxThreads, int minThreads)
        {
            _slots = new SemaphoreSlim(Math.Max(maxThreads, minThreads));
        }

        /// <summary>Ações rodando agora.</summary>
        public int ActiveCount => Volatile.Read(ref _active);

        public void Execute(Action action)
        {
            var thread = new Thread(() =>
            {
                _slots.Wait();
                Interlocked.Increment(ref _active);
                try
                {
                    action();
                }
                finally
                {
                    Interlocked.Decrement(ref _active);
                    _slots.Release();
                }
            }) { IsBackground = true, Name = "ExecutionPool#" + _threads.Count };
            lock (_threads)
                _threads.Add(thread);
            thread.Start();
        }

        /// <summary>Bloqueia até todas as ações terminarem.</summary>
        public void WaitForEnd()
        {
            Thread[] threads;
            lock (_threads)
                threads = _threads.ToArray();
            foreach (var thread in threads)
                thread.Join();
        }
    }
}
