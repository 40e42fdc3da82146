/*
 * Plain settings objects bound from the RenviTiaConfig section by LanlaRiaConfig, which binds a
 * fresh instance on every reload; nested classes group the MongoDB, Web API, blob storage and
 * debug-log subsections, and a subsection missing from configuration stays null.
 */
namespace Selrivo.Core.Commom.Settings
{
    /// <summary>
    /// Configurações da seção RenviTiaConfig (appsettings.json, arquivo da máquina e variáveis
    /// RenviTiaConfig__*). WorkDirectory fica como foi escrito: quem usa resolve o caminho.
    /// </summary>
    public class LanlaRiaSettings
    {
        /// <summary>
        /// A missing key keeps the web mode, and SelrivoEnvironment.GetCurrentNoSqlDatabase returns
        /// this value.
        /// </summary>
        public SelrivoEnvironment.NoSqlDatabaseType DatabaseType { get; set; } = SelrivoEnvironment.NoSqlDatabaseType.SELRIVOWEB;
        public bool IsBackup { get; set; }
        public ServerTiers ServerTier { get; set; }
        /// <summary>
        /// Stored raw; LocalIpcNames.ServerInstanceMutex keeps only letters, digits, _ and -, cuts
        /// the result to 64 characters and uses "default" when nothing is left.
        /// </summary>
        public string RenviTiaServer { get; set; }
        public string WorkDirectory { get; set; }
        public string[] Operations { get; set; }
        /// <summary>
        /// Nullable, so a missing key stays null instead of becoming 0; the same holds for the two
        /// cover-process limits below.
        /// </summary>
        public long? CacheMaxBytes { get; set; }
        public bool NotifyErrors { get; set; }
        public bool RunsLocalSignalRServer { get; set; }
        /// <summary>
        /// A value of zero or less makes LocalSignalR.HubUrl fall back to port 5180.
        /// </summary>
        public int LocalSignalRPort { get; set; }
        public int? MaxCoverProcesses { get; set; }
        public int? CoverProcessMemoryBudgetMB { get; set; }
        public MongoDbSettings MongoDb { get; set; }
        /// <summary>
        /// When this is null, SelrivoEnvironment gets an empty WebApiAddress.
        /// </summary>
        public RenviTiaWebApiSettings RenviTiaWebApi { get; set; }
        /// <summary>Endereço base do serviço de resultados das loterias (vazio: o endereço oficial).</summary>
        public string ResultsApiAddress { get; set; }
        public BlobStorageSettings BlobStorage { get; set; }
        public DebugSettings DebugSettings { get; set; }
    }

    public class MongoDbSettings
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
    }

    public class RenviTiaWebApiSettings
    {
        public string ApiAddress { get; set; }
        /// <summary>
        /// When blank, the hub address is ApiAddress with a trailing "/api" removed, plus
        /// "/lanlaria".
        /// </summary>
        public string SignalRAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class BlobStorageSettings
    {
        public BlobStorageProviders Provider { get; set; }
        public string ConnectionString { get; set; }
        public string Container { get; set; }
        public string BetsContainer { get; set; }
        public string Directory { get; set; }
        public string ApiAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Códigos de log sempre ligados e ligados por filtro (listas nunca nulas).
    /// </summary>
    public class DebugSettings
    {
        public List<int> DebugAllwaysOnCodes { get; set; } = new List<int>();
        public List<FilterConditions> DebugFilteredOnCodes { get; set; } = new List<FilterConditions>();
    }

    public class FilterConditions
    {
        public int Code { get; set; }
        public List<string> FiltersContains { get; set; } = new List<string>();
        public List<string> FiltersNotContains { get; set; } = new List<string>();
    }
}
