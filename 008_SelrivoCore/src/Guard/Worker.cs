/*
 * Supervises the server executable and keeps it running. On start, it kills any instance already
 * running from the same path. Every 5 seconds it restarts the server if it has exited. When client
 * updates are on, every 20 minutes (the first time after 1 minute) it starts a background update
 * check, and the _verifying flag keeps that check from overlapping. The check first makes sure the
 * UpdateClient meets a minimum version, downloading and extracting a zip if it does not. Then, if
 * none of the listed processes run and an update is reported, it asks for authorization over
 * SignalR, subject to a running-UpdateClient check and a two-hour cooldown kept in a file. Dispose
 * kills the server's process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Selrivo.Core.Application.Updates;
using Selrivo.Core.Commom;
using Selrivo.Core.RenviTiaGuard;
using Selrivo.Core.RenviTiaGuard.Signalr;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Selrivo.Core.Guard
{
    public class Worker : BackgroundService
    {
        /// <summary>
        /// Minutes between update checks, added to DateTime.Now when a check is scheduled.
        /// </summary>
        int CHECK_UPDATE_TIME = 20;
        private readonly IHostApplicationLifetime _lifetime;
        private readonly bool _clientUpdates;
        private readonly AppSettings _settings;
        /// <summary>
        /// Handle of the started server. It stays null until the first successful start and is set
        /// back to null when a start throws.
        /// </summary>
        private Process _renvitiaServerProcess;
        private string _renvitiaServerPath;
        /// <summary>
        /// Holds 0 when no update check is running and 1 while one runs. It is changed only through
        /// Interlocked so the background task and the loop agree on it.
        /// </summary>
        private int _verifying;

        public Worker(IHostApplicationLifetime lifetime, IOptions<AppSettings> settings)
        {
            _lifetime = lifetime;
            // Null options or a null Value fall back to updates enabled and a default AppSettings.
            _clientUpdates = settings?.Value?.ClientUpdates ?? true;
            _settings = settings?.Value ?? new AppSettings();
        }

        /// <summary>
        /// The cooldown reads only this file's last write time, not its content.
        /// </summary>
        private static string UpdateAttemptFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanlaRia", "update-attempt.txt");

        private static readonly TimeSpan UpdateRetryInterval = TimeSpan.FromHours(2);

        /// <summary>
        /// Returns true only when the file exists and was written less than the interval ago. For
        /// example, a file written 90 minutes ago against a 2-hour interval returns true and the
        /// attempt is postponed. Any I/O error counts as no recent attempt.
        /// </summary>
        private static bool LastUpdateAttemptWithin(TimeSpan interval)
        {
            try
            {
                var file = UpdateAttemptFile;
                return File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < interval;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the folder if needed and touches the file. A failure is only logged, so no
        /// cooldown is recorded in that case.
        /// </summary>
        private static void MarkUpdateAttempt()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UpdateAttemptFile));
                File.WriteAllText(UpdateAttemptFile, DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Nao foi possivel gravar a marca de tentativa de atualizacao: {ex.Message}");
            }
        }

        /// <summary>
        /// The loop ends when the Task.Delay at its bottom throws on cancellation.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _renvitiaServerPath = InstallLayout.ServerPath;
            Console.WriteLine($"Path do processo de background: {_renvitiaServerPath}");

            // Matar processos existentes antes de iniciar.
            KillExistingSPBackupProcesses();

            // Primeira verificacao de update apos 1 minuto.
            DateTime nextUpdateCheck = DateTime.Now.AddMinutes(1);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Starts the server when it was never started or its process has exited.
                if (_renvitiaServerProcess == null || _renvitiaServerProcess.HasExited)
                {
                    try
                    {
                            // When the file is missing, this blocks the thread 5 seconds on top of
                            // the loop's own delay. A stop request during that wait throws here
                            // and lands in the catch below.
                            if (File.Exists(_renvitiaServerPath))
                            {
                                // The child gets RENVITIA_SUPERVISED=guard in its environment.
                                // UseShellExecute must be false for the Environment collection to
                                // apply.
                                _renvitiaServerProcess = new Process
                                {
                                    StartInfo = new ProcessStartInfo
                                    {
                                        Arguments = "daemon -is",
                                        FileName = _renvitiaServerPath,
                                        CreateNoWindow = true,
                                        UseShellExecute = false,
                                        Environment = { ["RENVITIA_SUPERVISED"] = "guard" }
                                    }
                                };

                                Console.WriteLine($"Iniciando RenviTiaServer.exe: {_renvitiaServerPath}");
                                _renvitiaServerProcess.Start();
                            }
                            else
                            {
                                Console.WriteLine($"O arquivo não existe: {_renvitiaServerPath}");
                                Task.Delay(5000, stoppingToken).Wait();
                            }                       
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Erro ao iniciar RenviTiaServer.exe: {ex.Message}");
                        // Clearing the handle makes the next iteration try the start again.
                        _renvitiaServerProcess = null;
                    }
                }

                // Update checks sao executados em background task (nao bloqueia o loop principal)
                if (_clientUpdates && DateTime.Now > nextUpdateCheck)
                {
                    // The next check is scheduled before the flag test, so a skipped check still
                    // waits the full 20 minutes.
                    nextUpdateCheck = DateTime.Now.AddMinutes(CHECK_UPDATE_TIME);
                    // Sets the flag to 1 only if it was 0, so a check still running makes this
                    // tick skip. The finally block resets the flag even when the check throws.
                    if (Interlocked.CompareExchange(ref _verifying, 1, 0) == 0)
                    {
                        _ = Task.Run(async () =>
                        {
                            try { await VerifyNeedUpdateAsync(stoppingToken); }
                            finally { Interlocked.Exchange(ref _verifying, 0); }
                        });
                    }
                }
                await Task.Delay(5000, stoppingToken);
            }
        }

        /// <summary>
        /// Runs the UpdateClient check first, then the application update. Every exception is
        /// swallowed, so a failed check just waits for the next tick.
        /// </summary>
        private async Task VerifyNeedUpdateAsync(CancellationToken stoppingToken)
        {
            try
            {
                Console.WriteLine("Verificando necessidade de atualização...");

                await VerifyNeedUpdateUpdateClientAsync(stoppingToken);
                Console.WriteLine("Etapa atualizacao software 1");

                // False when any listed program is running, and then no application update is
                // attempted this round.
                var canUpdateNow = CanUpdateNow();
                if (canUpdateNow && !stoppingToken.IsCancellationRequested)
                {
                    Console.WriteLine("Etapa atualizacao software 2");
                    var updatestatus = await new UpdateManager().GetUpdateStatusAsync();

                    // Compares the enum as numbers, so any status at or above
                    // AtualizacaoDisponivelClienteBaixando counts as an update being available.
                    if ((int)updatestatus >= (int)UpdateStatus.AtualizacaoDisponivelClienteBaixando && !stoppingToken.IsCancellationRequested)
                    {
                        // Ja existe um UpdateClient rodando: nao abre outro por cima.
                        if (UpdateManager.IsUpdateClientRunning())
                        {
                            Console.WriteLine("UpdateClient ja esta em execucao; nova tentativa adiada.");
                            return;
                        }
                        // Cooldown persistido: a ultima tentativa fica registrada em arquivo,
                        // limitando a uma nova tentativa por janela.
                        if (LastUpdateAttemptWithin(UpdateRetryInterval))
                        {
                            Console.WriteLine("Houve tentativa de atualizacao recente; nova tentativa adiada.");
                            return;
                        }
                        // A autorizacao de update parte do cliente via SignalR.
                        await SignalRConnection.Instance.CanUpdateNowAsync(beforeLaunch: MarkUpdateAttempt);
                    }
                }

            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Inside Task.Run, upToDate is false only when the executable is missing or its version is
        /// below the minimum. An exception while reading the version returns true, so nothing is
        /// downloaded.
        /// </summary>
        private async Task VerifyNeedUpdateUpdateClientAsync(CancellationToken stoppingToken)
        {
            var upToDate = await Task.Run(() =>
            {
                try
                {
                    var exePath = InstallLayout.UpdateClientPath;
                    Console.WriteLine($"Verificando versão do UpdateClient em: {exePath}");
                    if (!File.Exists(exePath))
                    {
                        Console.WriteLine("❌ Arquivo updatecliente.exe não encontrado.");
                        return false; // precisa baixar
                    }

                    var minimoExigido = new Version("3.0.1.23");
                    var versaoAtual = new Version(FileVersionInfo.GetVersionInfo(exePath).FileVersion);

                    bool needsUpgrade = versaoAtual.CompareTo(minimoExigido) < 0;

                    if (needsUpgrade)
                    {
                        Console.WriteLine(
                            $"⚠️ Versão atual do UpdateClient ({versaoAtual}) é inferior à mínima exigida ({minimoExigido}). Precisa atualizar.");
                    }
                    else
                    {
                        Console.WriteLine(
                            $"✔️ Versão atual do UpdateClient ({versaoAtual}) é compatível (mínimo exigido: {minimoExigido}). Não precisa atualizar.");
                    }

                    return versaoAtual.CompareTo(minimoExigido) >= 0;

                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Erro ao verificar versão do UpdateClient: {ex.Message}");
                }

                return true;
            });

            if (!upToDate && !stoppingToken.IsCancellationRequested)
            {

                // Starts with the x86 package and switches to the x64 URL on a 64-bit operating
                // system.
                var urlDownload = _settings.UpdateClientUrlX86;
                if (Environment.Is64BitOperatingSystem)
                {
                    urlDownload = _settings.UpdateClientUrlX64;
                }

                // GetTempFileName creates an empty file, which is why it is deleted when the
                // download fails.
                string tempPath = Path.GetTempFileName();
                Console.WriteLine($"Baixando arquivo temporário atualização do atualizador para: {tempPath}");
                if (!await DownloadFileAsync(urlDownload, tempPath))
                {
                    File.Delete(tempPath);
                    return;
                }
                Console.WriteLine($"Downlaod concluido em: {tempPath}");
                var updatepath = InstallLayout.UpdateDirectory;
                if (!stoppingToken.IsCancellationRequested)
                {
                    // Extraction deletes the zip only when it succeeds.
                    ExtractUpdate(tempPath, updatepath);
                }
            }
        }

        /// <summary>
        /// Reads the whole response into memory and then writes it to disk. Any network or I/O
        /// error is logged and returns false.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string destination)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var bytes = await client.GetByteArrayAsync(url);
                    await File.WriteAllBytesAsync(destination, bytes);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Erro ao baixar atualização: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// With overwriteFiles true, existing files in the target folder are replaced. On failure
        /// it logs and returns false without deleting the zip.
        /// </summary>
        private bool ExtractUpdate(string zipPath, string targetFolder)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipPath, targetFolder, overwriteFiles: true);
                File.Delete(zipPath);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Erro ao extrair atualização: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// GetProcessesByName matches the exact process name without extension, not a substring.
        /// </summary>
        private bool CanUpdateNow()
        {
            List<string> processeslist = [
                "renvitia",
                "lotofacil",
                "timemania",
                "diadesorte",
                "cerebelus"
            ];

            foreach (var p in processeslist)
            {
                if (Process.GetProcessesByName(p).Any())
                    return false;
            }

            return true;
        }
        // fecha cliente junto
        public override void Dispose()
        {
            // Kills the server's whole process tree if it is still running. Errors are only
            // logged, and base.Dispose runs either way.
            try
            {
                if (_renvitiaServerProcess != null && !_renvitiaServerProcess.HasExited)
                {
                    _renvitiaServerProcess.Kill(entireProcessTree: true);
                    _renvitiaServerProcess.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao matar RenviTiaServer.exe: {ex.Message}");
            }

            base.Dispose();
        }

        /// <summary>
        /// Kills only the instances whose main module path equals _renvitiaServerPath, ignoring
        /// case. Other processes with the same name are disposed and left running. The path must
        /// already be set, as ExecuteAsync does before calling this.
        /// </summary>
        private void KillExistingSPBackupProcesses()
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("RenviTiaServer"))
                {

                    try
                    {
                        string? executablePath = null;
                        try
                        {
                            // Reading MainModule can throw for some processes. The path then stays
                            // null, and the comparison below decides what happens to that process.
                            executablePath = process.MainModule?.FileName;
                        }
                        catch
                        {
                        }

                        if (!string.Equals(executablePath, _renvitiaServerPath, StringComparison.OrdinalIgnoreCase))
                        {
                            process.Dispose();
                            continue;
                        }

                        process.Kill(entireProcessTree: true);
                        process.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Erro ao matar processo existente: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro geral ao tentar finalizar processos SPBackup: {ex.Message}");
            }
        }
    }
}
