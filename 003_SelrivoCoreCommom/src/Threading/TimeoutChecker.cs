namespace Selrivo.Core.Commom.Threading
{
    /// <summary>
    /// Intervalo de espera de uma tarefa periódica.
    /// </summary>
    public class TimeoutChecker
    {
        public TimeoutChecker(TimeSpan interval)
        {
            Interval = interval;
        }

        public TimeSpan Interval { get; }
    }
}
