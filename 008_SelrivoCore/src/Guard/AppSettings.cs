namespace Selrivo.Core.Guard
{
    public class AppSettings
    {
        /// <summary>
        /// Sobe/desliga o auto-update do cliente que roda junto com o GUARD (SignalR,
        /// UpdateClient e download de updatecliente). O padrao e' "true".
        /// </summary>
        public bool ClientUpdates { get; set; } = true;
        /// <summary>
        /// The Worker uses this URL when the operating system is 32-bit and the X64 one otherwise.
        /// The downloaded zip is extracted over the update directory.
        /// </summary>
        public string UpdateClientUrlX86 { get; set; } = "https://files.update-host.example/releases/LanlaRiaUpdateClient_x86.zip";
        public string UpdateClientUrlX64 { get; set; } = "https://files.update-host.example/releases/LanlaRiaUpdateClient_x64.zip";
        public string InputFolder { get; set; }
        public MonitoredFileInfo[] MonitoredFiles { get; set; }
    }

    /// <summary>
    /// Not read by the Worker shown here. Only UpdateClientUrlX86, UpdateClientUrlX64 and
    /// ClientUpdates are read.
    /// </summary>
    public class MonitoredFileInfo
    {
        public string Path { get; set; }
        public string ProcessName { get; set; }
        public string Parameters { get; set; }
        public bool IsRunning { get; set; }
        public System.Diagnostics.Process Process { get; set; }
    }
}
