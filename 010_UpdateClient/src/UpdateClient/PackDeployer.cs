/*
 * Deploy runs on a pool task started by StartDeploy. It stops each service named in the manifest,
 * kills other processes that carry the owner's name, then extracts every file entry of the zip
 * under the base directory. Progress and MaxProgress count files, so a caller can poll them. The
 * outcome is reported only by DeployFinished, or by ExceptionHappened with InnerException set, and
 * both are raised on that task. Cancel only sets a flag that is checked before each file, so files
 * extracted before it stay replaced.
 */
using System.Diagnostics;
using System.IO.Compression;
using Selrivo.Core.Application.Updates;

namespace UpdateClient
{
  /// <summary>
  /// Instala o pacote sobre a pasta base: para os serviços do manifesto, fecha o processo dono e extrai o zip,
  /// numa tarefa à parte. Os serviços são iniciados de novo pela UpdateMachine ao terminar.
  /// </summary>
  public class PackDeployer
  {
    readonly SoftwarePack _pack;
    readonly string _baseDirectory;
    readonly VersionInfo _versionInfo;
    readonly string _ownerProcess;
    /// <summary>
    /// Volatile because Cancel is called from another thread than the deploy task that reads the
    /// flag.
    /// </summary>
    volatile bool _cancelled;

    public event UpdateMachine.TraceHandler? OnTrace;
    public event EventHandler? ExceptionHappened;
    public event EventHandler? DeployFinished;

    public Exception? InnerException { get; private set; }
    public int MaxProgress { get; private set; }
    public int Progress { get; private set; }

    public PackDeployer(SoftwarePack pack, string baseDirectory, VersionInfo versionInfo, string ownerProcess)
    {
      _pack = pack;
      _baseDirectory = baseDirectory;
      _versionInfo = versionInfo;
      _ownerProcess = ownerProcess;
    }

    public void StartDeploy()
    {
      Task.Run(Deploy);
    }

    public void Cancel()
    {
      _cancelled = true;
    }

    private void Deploy()
    {
      try
      {
        foreach (var service in _versionInfo.Services ?? Array.Empty<string>())
          StopService(service);

        CloseOwnerProcess();

        using (var archive = ZipFile.OpenRead(_pack.FileName))
        {
          // Directory entries have an empty Name (their full name ends in a slash), so they are
          // skipped and MaxProgress counts only files. For example, a zip holding bin/ and
          // bin/a.dll gives 1.
          var files = archive.Entries.Where(e => e.Name.Length > 0).ToList();
          MaxProgress = files.Count;
          Trace($"Instalando {files.Count} arquivos em {_baseDirectory}");

          foreach (var entry in files)
          {
            if (_cancelled)
              throw new OperationCanceledException("Instalação cancelada pelo usuário.");

            // Backslashes in entry names are turned into forward slashes so that GetDirectoryName
            // sees the subfolders to create.
            var target = Path.Combine(_baseDirectory, entry.FullName.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Apaga antes de extrair: um executável em uso é substituído sem ser reescrito
            if (File.Exists(target))
              File.Delete(target);
            entry.ExtractToFile(target);
            Progress++;
          }
        }

        DeployFinished?.Invoke(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        // Every failure ends here, including the OperationCanceledException thrown after Cancel.
        // Listeners read the cause from InnerException.
        InnerException = ex;
        ExceptionHappened?.Invoke(this, EventArgs.Empty);
      }
    }

    private void StopService(string serviceName)
    {
      try
      {
        Trace($"Parando serviço {serviceName}...");
        ProcessStartInfo psi = new("sc")
        {
          UseShellExecute = false,
          CreateNoWindow = true,
          Arguments = $"stop \"{serviceName}\""
        };
        // Waits up to 30 seconds for sc, which only sends the stop request. A timeout is not
        // reported, and an exception is only traced, so the other services and the extraction
        // still go ahead.
        Process.Start(psi)?.WaitForExit(30000);
      }
      catch (Exception ex)
      {
        Trace($"Falha ao parar serviço {serviceName}: {ex.Message}");
      }
    }

    private void CloseOwnerProcess()
    {
      if (string.IsNullOrWhiteSpace(_ownerProcess))
        return;

      // O dono pode vir com ou sem ".exe" (FriendlyName no .NET Framework ou no .NET)
      var name = _ownerProcess.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        ? _ownerProcess.Substring(0, _ownerProcess.Length - 4)
        : _ownerProcess;
      var selfId = Process.GetCurrentProcess().Id;

      // GetProcessesByName takes names without the extension, so an owner of App.exe is looked up
      // as App. The updater's own process is excluded. Each match is killed and waited on for up
      // to 10 seconds so that its files are released before extraction.
      foreach (var process in Process.GetProcessesByName(name).Where(p => p.Id != selfId))
      {
        Trace($"Fechando {name}...");
        process.Kill();
        process.WaitForExit(10000);
      }
    }

    private void Trace(string line)
    {
      OnTrace?.Invoke(line);
    }
  }
}
