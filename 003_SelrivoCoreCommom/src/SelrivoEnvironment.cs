using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.Commom
{
    /// <summary>
    /// Ambiente de execução lido das configurações (seção RenviTiaConfig).
    /// </summary>
    public static class SelrivoEnvironment
    {
        /// <summary>
        /// WebApi e WebDb são outros nomes do mesmo modo web (SELRIVOWEB).
        /// </summary>
        public enum NoSqlDatabaseType
        {
            MONGODB,
            RAVENDB,
            SELRIVOWEB,
            WebApi = SELRIVOWEB,
            WebDb = SELRIVOWEB,
        }

        private static LanlaRiaSettings Settings => SingletonPattern<LanlaRiaConfig>.Instance.Settings ?? new LanlaRiaSettings();

        public static NoSqlDatabaseType GetCurrentNoSqlDatabase() => Settings.DatabaseType;

        public static bool IsBackup() => Settings.IsBackup;

        /// <summary>
        /// Endereço base da Web API, terminando em "/api", sem barra no fim.
        /// </summary>
        public static string WebApiAddress => (Settings.RenviTiaWebApi?.ApiAddress ?? "").TrimEnd('/');

        /// <summary>
        /// Hub SignalR da Web API: RenviTiaWebApi:SignalRAddress, ou a raiz da Web API + "/lanlaria".
        /// </summary>
        public static string SignalRAddress()
        {
            var address = Settings.RenviTiaWebApi?.SignalRAddress;
            if (!string.IsNullOrWhiteSpace(address))
                return address;
            var root = WebApiAddress;
            if (root.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                root = root.Substring(0, root.Length - 4);
            return root + "/lanlaria";
        }
    }
}
