namespace Selrivo.Core.Database
{
    public static class MongoConstants
    {
        /// <summary>Separador das coleções nos caminhos ("a/1/b/2").</summary>
        public const char CollectionSeparator = '/';

        /// <summary>Intervalo (ms) para verificar apostas removidas durante uma solução.</summary>
        public const int TIME_CHECK_REMOVED_BETS = 60000;

        /// <summary>Intervalo (ms) para renovar os listeners.</summary>
        public const int TIME_RENEW_LISTENER = 300000;
    }
}
