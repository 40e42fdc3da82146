namespace Selrivo.Core.Commom
{
    /// <summary>
    /// Instância única criada sob trava; OnCreate roda uma vez logo após o new e a instância só é
    /// publicada depois dele. Se OnCreate falhar, o próximo acesso tenta de novo.
    /// </summary>
    public class SingletonPattern<T> where T : class, new()
    {
        private static readonly object _lock = new object();
        private static volatile T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            var created = new T();
                            (created as SingletonPattern<T>)?.OnCreate();
                            _instance = created;
                        }
                    }
                }
                return _instance;
            }
        }

        protected virtual void OnCreate()
        {
        }
    }
}
