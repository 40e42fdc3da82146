namespace Selrivo.Core.Database.MongoCast
{
    /// <summary>
    /// Corpo da remoção lógica: grava só {"_removed": valor}.
    /// </summary>
    public class d<T>
    {
        public d(T v)
        {
            _removed = v;
        }

        public T _removed { get; set; }
    }
}
