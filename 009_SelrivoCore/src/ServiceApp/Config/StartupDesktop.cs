using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;

namespace Ore.Core.Lib.Config
{
    /// <summary>
    /// Inicialização do host do servidor: resolve a pasta de dados (AllThingsManager).
    /// </summary>
    public class StartupDesktop
    {
        public void ConfigureServices(IServiceCollection services)
        {
            var settings = SingletonPattern<LanlaRiaConfig>.Instance.Settings;
            // Mesma resolução do log e do server-configuration.json; termina com separador, pois
            // o caminho das apostas é concatenado direto.
            var folder = string.IsNullOrWhiteSpace(settings?.WorkDirectory)
                ? SingletonPattern<LanlaRiaConfig>.Instance.ApplicationFolder
                : Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.WorkDirectory), AppContext.BaseDirectory);
            Directory.CreateDirectory(folder);
            AllThingsManager.Instance.WorkDirectory = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        }

        public void Configure(IApplicationBuilder app)
        {
        }
    }

    /// <summary>
    /// Dados do processo do servidor que valem para todas as partes.
    /// </summary>
    public class AllThingsManager : SingletonPattern<AllThingsManager>
    {
        public string WorkDirectory { get; set; }
    }
}
