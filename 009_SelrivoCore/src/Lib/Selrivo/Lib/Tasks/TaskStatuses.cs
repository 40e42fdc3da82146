namespace Selrivo.Lib.Tasks
{
    /// <summary>
    /// Estado de uma tarefa de desdobramento (campo status). Um status ausente vale Waiting (0);
    /// a partir de Published a tarefa terminou.
    /// </summary>
    public enum TaskStatuses
    {
        Waiting = 0,
        Processing = 1,
        Published = 10,
        Rejected = 99,
    }
}
