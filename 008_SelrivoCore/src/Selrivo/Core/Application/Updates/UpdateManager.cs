using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Selrivo.Core.Commom;

namespace Selrivo.Core.Application.Updates
{
    /// <summary>
    /// Estado da atualização. A ordem tem sentido: o Worker atualiza a partir de
    /// AtualizacaoDisponivelClienteBaixando; os estados sem atualização ficam antes dele.
    /// </summary>
    public enum UpdateStatus
    {
        SemInformacao,
        Atualizado,
        AtualizacaoDisponivelClienteBaixando
    }

    /// <summary>
    /// Compara a versão instalada com o manifesto remoto (Updater.VersionInfoUrl) e inicia o UpdateClient.
    /// </summary>
    public class UpdateManager
    {
        /// <summary>Versão instalada: a do Guard, que é atualizado junto com a instalação.</summary>
        public static Version InstalledVersion => typeof(UpdateManager).Assembly.GetName().Version;

        public async Task<UpdateStatus> GetUpdateStatusAsync()
        {
            var info = await new Updater().GetRemoteVersionInfoAsync();
            if (info == null || !Version.TryParse(info.Version, out var remote))
                return UpdateStatus.SemInformacao;

            Console.WriteLine($"Versão instalada {InstalledVersion}, versão disponível {remote}");
            return remote > InstalledVersion ? UpdateStatus.AtualizacaoDisponivelClienteBaixando : UpdateStatus.Atualizado;
        }

        /// <summary>
        /// Inicia o UpdateClient (fora do Windows com o Mono) e, com restartGui, o GuiRestartWatcher que reabre a GUI depois.
        /// </summary>
        public void DoUpdate(bool restartGui, bool withGui, string ownerProcess, string baseDirectory, bool hidden)
        {
            var start = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(InstallLayout.UpdateClientPath)
                : new ProcessStartInfo("mono") { ArgumentList = { InstallLayout.UpdateClientPath } };
            foreach (var arg in new[] { "--base", baseDirectory, "--owner", ownerProcess,
                         "--owner-args", string.Join(" ", Environment.GetCommandLineArgs().Skip(1)),
                         "--packs", Path.Combine(InstallLayout.UpdateDirectory, "packs") })
                start.ArgumentList.Add(arg);
            if (withGui)
                start.ArgumentList.Add("--gui");
            if (!string.IsNullOrWhiteSpace(Updater.VersionInfoUrl))
            {
                start.ArgumentList.Add("--version-info");
                start.ArgumentList.Add(Updater.VersionInfoUrl);
            }
            start.UseShellExecute = false;
            start.CreateNoWindow = hidden;
            start.WorkingDirectory = InstallLayout.UpdateDirectory;

            Console.WriteLine($"Iniciando UpdateClient: {start.FileName} {string.Join(" ", start.ArgumentList)}");
            Process.Start(start);

            if (restartGui && File.Exists(InstallLayout.GuiRestartWatcherPath))
                Process.Start(new ProcessStartInfo(InstallLayout.GuiRestartWatcherPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = InstallLayout.UpdateDirectory
                });
        }

        /// <summary>
        /// UpdateClient rodando: pelo nome, ou sob o Mono (processo "mono") pelo executável na linha de comando.
        /// </summary>
        public static bool IsUpdateClientRunning() =>
            Process.GetProcessesByName("UpdateClient").Any() ||
            Process.GetProcessesByName("mono").Any(p => CommandLine(p).Any(a => Path.GetFileNameWithoutExtension(a) == "UpdateClient"));

        private static string[] CommandLine(Process process)
        {
            try
            {
                return File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0');
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }
}
