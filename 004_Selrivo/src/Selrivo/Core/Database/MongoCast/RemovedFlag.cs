namespace Selrivo.Core.Database.MongoCast
{
    /// <summary>
    /// Corpo da remoção lógica: grava só {"_removed": valor}.
    /// </summary>
    public class RemovedFlag<T>
    {
        public RemovedFlag(T removed)
        {
            _removed = removed;
        }

        public T _removed { get; set; }
    }
}
