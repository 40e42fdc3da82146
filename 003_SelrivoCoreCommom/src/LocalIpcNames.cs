using System.Text.RegularExpressions;
using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.Commom
{
    /// <summary>
    /// Nomes da comunicação local, válidos também no Linux (mutex sem "/" e de tamanho curto).
    /// </summary>
    public static class LocalIpcNames
    {
        public static string ServerInstanceMutex(string renviTiaServer)
        {
            var id = Regex.Replace(renviTiaServer ?? "", "[^A-Za-z0-9_-]", "");
            if (id.Length == 0)
                id = "default";
            return "Global\\LanlaRia.RenviTiaServer." + (id.Length > 64 ? id.Substring(0, 64) : id);
        }
    }

    /// <summary>
    /// Hub SignalR local do RenviTiaServer.
    /// </summary>
    public static class LocalSignalR
    {
        public const int DefaultPort = 5180;

        public static string HubUrl()
        {
            var port = SingletonPattern<LanlaRiaConfig>.Instance.Settings?.LocalSignalRPort ?? 0;
            return $"http://localhost:{(port > 0 ? port : DefaultPort)}/lanlaria";
        }
    }
}
