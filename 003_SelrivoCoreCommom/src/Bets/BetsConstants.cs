namespace Selrivo.Core.Commom
{
    /// <summary>
    /// Layout do arquivo de apostas. Antigo: byte 0 = números por aposta, registros a partir do
    /// byte 1. Novo: byte 0 = 'x', byte 1 = coringas por aposta, byte 2 = números por aposta,
    /// registros a partir do byte 3. Cada número ou coringa ocupa um byte.
    /// </summary>
    public static class BetsConstants
    {
        public const int OLD_NUMBERS_BY_BET_POSITION = 0;
        public const int OLD_HEADER_LEN = 1;
        public const int JOCKERS_BY_BET_POSITION = 1;
        public const int NUMBERS_BY_BET_POSITION = 2;
        public const int HEADER_LEN = 3;

        /// <summary>
        /// Falhas do CoverProcess aceitas para uma tarefa antes de ela ser abortada.
        /// </summary>
        public const int MAX_COVER_RETRY = 3;
    }
}
