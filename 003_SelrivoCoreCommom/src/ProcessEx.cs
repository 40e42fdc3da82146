using System.Diagnostics;

namespace Selrivo.Core.Commom
{
    public static class ProcessEx
    {
        /// <summary>
        /// Linha de comando de outro processo (Linux: /proc/&lt;pid&gt;/cmdline, argumentos unidos por
        /// espaço; Windows: WMI). Devolve "" quando não consegue ler.
        /// </summary>
        public static string GetCommandLine(this Process process)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var searcher = new System.Management.ManagementObjectSearcher(
                        "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id);
                    foreach (var item in searcher.Get())
                        return item["CommandLine"]?.ToString() ?? "";
                    return "";
                }
                var raw = File.ReadAllText($"/proc/{process.Id}/cmdline");
                return string.Join(" ", raw.Split('\0', StringSplitOptions.RemoveEmptyEntries));
            }
            catch
            {
                return "";
            }
        }
    }
}
