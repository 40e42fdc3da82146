namespace Selrivo.Core.Commom.Debugger
{
    /// <summary>
    /// Códigos de log (SelrivoDebugger.Log). Só aparecem os códigos ligados em DebugSettings;
    /// -1 (NotTreated) é o código dos erros.
    /// </summary>
    public static class ErrorCode
    {
        public const int NotTreated = -1;
        public const int Nothing = 1;
        public const int Job = 1003;
        public const int Notify = 1004;
    }

    public static class DebugTag
    {
        public const int Database = 1100;
        public const int Repository = 1101;
    }

    public static class SelrivoPriority
    {
        public const int PLowDebug = 1200;
        public const int PMassiveLowDebug = 1201;
    }
}
