/*
 * Waits for the UpdateClient process to start and then to exit, and afterwards restarts the
 * LanlaRia GUI in tray-only mode if no instance of it is already running. Detection also matches
 * mono processes whose command line names UpdateClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GuiRestartWatcher
{
    class Program
    {
        static async Task Main()
        {
            string processToWatch = "UpdateClient";
            string mainAppName = "LanlaRia"; 
            string updateFolder = AppDomain.CurrentDomain.BaseDirectory;
            // The executable is expected one folder above this program's base directory.
            string mainAppPath = Path.Combine(updateFolder, "..", $"{mainAppName}.exe");

            int count = 0;
            while (!IsRunning(processToWatch))
            {
                await Task.Delay(1000);
                // Post-increment means the check fails for counts 0 to 30 and passes at 31, so it
                // gives up after about 32 seconds without launching anything.
                if (count++ > 30) return;
            }

            // There is no timeout here; it polls every second until the updater exits.
            while (IsRunning(processToWatch))
            {
                await Task.Delay(1000);
            }

            await Task.Delay(2000);

            if (!Process.GetProcessesByName(Path.GetFileNameWithoutExtension(mainAppName)).Any())
            {
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = Path.GetFullPath(mainAppPath),
                        Arguments = "--trayonly",
                        UseShellExecute = true,
                        Verb = "open",
                        WorkingDirectory = Path.GetFullPath(Path.Combine(updateFolder, ".."))
                    };

                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erro ao tentar reabrir a GUI: " + ex.Message);
                }
            }
        }

        // Sob o Mono o UpdateClient aparece como "mono": procura então o executável na linha de comando.
        static bool IsRunning(string name) => Process.GetProcessesByName(name).Any() ||
            Process.GetProcessesByName("mono").Any(p =>
            {
                // /proc cmdline separates arguments with NUL characters. A read failure, such as a
                // process that has already exited, counts as no match.
                try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0').Any(a => Path.GetFileNameWithoutExtension(a) == name); }
                catch { return false; }
            });
    }
}
