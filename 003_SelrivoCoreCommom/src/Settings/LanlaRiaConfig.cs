using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Selrivo.Core.Commom.Settings
{
    /// <summary>
    /// Carrega a seção RenviTiaConfig em <see cref="LanlaRiaSettings"/> e a relê quando o arquivo muda.
    /// Settings fica nulo até o Load.
    /// </summary>
    public class LanlaRiaConfig
    {
        public const string SectionName = "RenviTiaConfig";

        public LanlaRiaSettings Settings { get; private set; }

        /// <summary>
        /// Pasta de dados da aplicação (LANLARIA_HOME ou a pasta de instalação).
        /// </summary>
        public string ApplicationFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("LANLARIA_HOME");
                if (string.IsNullOrWhiteSpace(folder))
                    folder = InstallLayout.Root;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public void Load(IConfiguration configuration)
        {
            Settings = Bind(configuration);
            ChangeToken.OnChange(configuration.GetReloadToken, () =>
            {
                try { Settings = Bind(configuration); } catch { }
            });
        }

        private static LanlaRiaSettings Bind(IConfiguration configuration) =>
            configuration.GetSection(SectionName).Get<LanlaRiaSettings>() ?? new LanlaRiaSettings();
    }
}
