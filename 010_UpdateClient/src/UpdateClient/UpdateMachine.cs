/*
 * Runs one update as a small state machine. StartAsync fetches the remote version info, makes sure
 * any required .NET runtimes are present, then starts a downloader whose completion creates a
 * deployer for the downloaded package. State changes and trace lines reach listeners through
 * OnChangeState and OnTrace. Every ending, whether success, cancellation, missing info or error,
 * goes through StopProcesses, which restarts the services named in the version info and raises
 * OnStoppedProcess. UpdateProgress and Cancel act on whichever worker matches the current state.
 */
using System.Diagnostics;
using Selrivo.Core.Application.Updates;

namespace UpdateClient
{
  public class UpdateMachine
  {

    VersionInfo? _versionInfo;
    PackDownloader? _packDownloader;
    PackDeployer? _packDeploy;
    States _state;
    string? _localPacks;
    string? _ownerProcess;

    bool _success;
    string? _processesToClose;
    string? _ownerProcessArgs;

    /// <summary>
    /// Only read by the major-upgrade gate in StartAsync: without a GUI that case stops instead of
    /// installing.
    /// </summary>
    private readonly bool _withGui;
    public event ChangeStateHandler? OnChangeState;
    public event TraceHandler? OnTrace;
    public event StoppedProcessHandler? OnStoppedProcess;

    /// <summary>
    /// A trace line is written only when the state actually changes, but OnChangeState is raised on
    /// every call. That includes the repeated Downloading from PackDownloader_DownloadStarted after
    /// StartDownload has already set it. Preparing and Cancelled have no trace text.
    /// </summary>
    void ChangeState(States newState)
    {
      if (_state != newState)
      {
        _state = newState;

        switch (_state)
        {
          case States.VerifyDotnet:
            WriteLine("Verificando Dotnet Framework...");
            break;

          case States.VerifyConnection:
            WriteLine("Verificando conexão...");
            break;

          case States.Downloading:
            WriteLine("Fazendo download da atualização...");
            break;

          case States.Expanding:
            WriteLine("Extraindo pacote...");
            break;

          case States.Finished:
            WriteLine("Atualização finalizada com sucesso.");
            break;
        }
      }

      if (OnChangeState != null)
        OnChangeState(newState);
    }

    public Progress StatusProgress { get; set; } = new Progress();

    public UpdateMachine(string localPacks, string ownerProcess, string ownerProcessArgs, bool withGui = false)
    {
      _localPacks = localPacks;
      _ownerProcess = ownerProcess;
      _ownerProcessArgs = ownerProcessArgs;
      _withGui = withGui;
    }

    public static string? BaseDirectory { get; set; }

    private void StartDownload()
    {
      ChangeState(States.Downloading);
      _packDownloader!.Start();
    }

    private void _proxyVerifier_ProxyErrorMessage(object sender, ProxyVerifier.ProxyConfigArgs e)
    {
      WriteLine($"Erro ao verificar conexão: {e.ErrorMessage}");
    }

    private void _proxyVerifier_ProxyConfigNeeded(object sender, ProxyVerifier.ProxyConfigArgs e)
    {
    }

    private void _proxyVerifier_ProxyConfigCancelled(object sender, EventArgs e)
    {
      StopProcesses("Operação cancelada pelo usuário.", false);
    }

    /// <summary>
    /// Services listed in the version info are started again whether the update succeeded or not.
    /// When the version info was never obtained the list is empty. Listeners hear the outcome only
    /// after the restarts have been attempted.
    /// </summary>
    void StopProcesses(string message, bool result)
    {
      // Inicia novamente os serviços que foram parados
      (_versionInfo?.Services ?? Array.Empty<string>())
        .ToList()
        .ForEach(s => TryStartService(s));

      if (OnStoppedProcess != null)
        OnStoppedProcess(message, result);
    }

    /// <summary>
    /// Runs sc start with the quoted service name and waits at most five seconds for each service.
    /// Failures go to the console, not to OnTrace.
    /// </summary>
    private void TryStartService(string serviceName)
    {
      try
      {
        ProcessStartInfo psi = new("sc")
        {
          UseShellExecute = false,
          CreateNoWindow = true
        };
        psi.Arguments = $"start \"{serviceName}\"";

        Process.Start(psi)?.WaitForExit(5000);
      }
      catch (Exception ex)
      {
        Console.WriteLine($"❌ Falha ao iniciar serviço {serviceName}: {ex.Message}");
      }
    }

    /// <summary>
    /// Shared by the downloader and the deployer. The sender decides whose InnerException supplies
    /// the message shown when the update stops.
    /// </summary>
    private void ExceptionHappened(object sender, EventArgs e)
    {
      Exception? innerException = null;
      if (sender == _packDeploy)
        innerException = _packDeploy.InnerException;
      else
        if (sender == _packDownloader)
        innerException = _packDownloader!.InnerException;

      StopProcesses($"Erro na Atualização: \r\n\r\n{innerException!.Message}", false);
    }

    private void PackDownloader_DownloadStarted(object sender, EventArgs e)
    {
      ChangeState(States.Downloading);
    }

    /// <summary>
    /// The deployer is created only here, from the downloaded file, the static BaseDirectory and
    /// the owner process name, so BaseDirectory must be set before the update starts. Its handlers
    /// are attached before StartDeploy.
    /// </summary>
    private void PackDownloader_DownloadFinished(object sender, EventArgs e)
    {
      // Iniciar a instalação do pacote
      SoftwarePack pack = new(_packDownloader!.FileName!);

      ChangeState(States.Expanding);
      _packDeploy = new(pack, BaseDirectory!, _versionInfo!, _ownerProcess!);
      _packDeploy.OnTrace += PackDeploy_OnTrace;
      _packDeploy.ExceptionHappened += ExceptionHappened;
      _packDeploy.DeployFinished += PackDeploy_DeployFinished;

      _packDeploy.StartDeploy();
    }
    private void PackDeploy_DeployFinished(object? sender, EventArgs e)
    {
      ChangeState(States.Finished);
      StopProcesses("Atualização finalizada com sucesso!", true);
    }

    private void PackDeploy_OnTrace(string traceLine)
    {
      WriteLine(traceLine);
    }

    private void PackDownloader_DownloadCancelled(object sender, EventArgs e)
    {
      WriteLine("Atualização cancelada pelo usuário.");
      StopProcesses("Atualização cancelada pelo usuário.", false);
    }

    private void WriteLine(string line)
    {
      if (OnTrace != null)
        OnTrace(line);
    }

    private void DoProxyTest()
    {
    }

    public async Task StartAsync()
    {
      ChangeState(States.VerifyDotnet);
      _versionInfo = await new Updater().GetRemoteVersionInfoAsync();

      // Without version info nothing else can be decided, so the update ends here as a failure.
      if (_versionInfo == null)
      {
        StopProcesses("Não foi possível obter as informações da atualização.", false);

        return;
      }

      var isOs64 = Environment.Is64BitOperatingSystem;

      // Verificar os runtimes .NET necessários
      var req = _versionInfo.RequiredDotNetRuntime;
      // The runtime step runs only when a required version is given. Installer URLs are chosen by
      // OS bitness, and a runtime with no URL for this bitness is neither checked nor installed.
      if (!string.IsNullOrWhiteSpace(req?.Version) &&
          (req.Version is not null))
      {
        string requiredVersion = req.Version!;
        string? desktopUrl = isOs64
            ? req.X64DesktopUrl
            : req.X86DesktopUrl;
        string? aspNetUrl = isOs64
            ? req.X64AspNetUrl
            : req.X86AspNetUrl;

        bool needDesktop = !string.IsNullOrWhiteSpace(desktopUrl)
            && !DotNetRuntimeChecker.IsDesktopRuntimeInstalledOrGreater(requiredVersion);
        bool needAspNet = !string.IsNullOrWhiteSpace(aspNetUrl)
            && !DotNetRuntimeChecker.IsAspNetRuntimeInstalledOrGreater(requiredVersion);

        // A run without a GUI stops when either runtime is missing and its required major version
        // is newer than the one this process runs on. For example, 9.0.7 required while running on
        // .NET 8 stops here and asks the user to open the interface.
        if (!_withGui && IsRuntimeMajorUpgrade(requiredVersion) && (needDesktop || needAspNet))
        {
          StopProcesses(
              $".NET {requiredVersion} é necessário para a próxima atualização. " +
              "Abra o LanlaRia para executar a atualização pela interface.",
              false);
          return;
        }

        // Desktop is ensured before ASP.NET, and either failure aborts the update. Each Ensure
        // call checks again on its own, so a runtime that is already present only logs a
        // confirmation.
        if (!string.IsNullOrWhiteSpace(desktopUrl) &&
            !DotNetRuntimeChecker.EnsureDesktopRuntimeInstalled(requiredVersion, desktopUrl!, WriteLine))
        {
          StopProcesses(
              $"Não foi possível instalar o .NET Desktop Runtime {requiredVersion}. A atualização foi cancelada.",
              false);
          return;
        }

        if (!string.IsNullOrWhiteSpace(aspNetUrl) &&
            !DotNetRuntimeChecker.EnsureAspNetRuntimeInstalled(requiredVersion, aspNetUrl!, WriteLine))
        {
          StopProcesses(
              $"Não foi possível instalar o .NET ASP.NET Runtime {requiredVersion}. A atualização foi cancelada.",
              false);
          return;
        }
      }

      ChangeState(States.VerifyConnection);

      // All four handlers are attached before StartDownload, so the started, finished, cancelled
      // and error events reach this machine.
      _packDownloader = new PackDownloader(_versionInfo, _localPacks);
      _packDownloader.DownloadStarted += PackDownloader_DownloadStarted;
      _packDownloader.DownloadFinished += PackDownloader_DownloadFinished;
      _packDownloader.DownloadCancelled += PackDownloader_DownloadCancelled;
      _packDownloader.ExceptionHappened += this.ExceptionHappened;
      StartDownload();
    }

    /// <summary>
    /// Environment.Version is the runtime executing the updater, so only a higher major counts. A
    /// version that cannot be parsed is never an upgrade.
    /// </summary>
    private static bool IsRuntimeMajorUpgrade(string requiredVersion)
    {
      return Version.TryParse(requiredVersion, out var v) &&
             v.Major > Environment.Version.Major;
    }

    /// <summary>
    /// While Expanding, the deployer may not exist yet because DownloadFinished changes state
    /// before creating it, so progress shows zero then. In Finished the last values are kept.
    /// </summary>
    internal void UpdateProgress()
    {
      switch (_state)
      {
        case States.Downloading:
          StatusProgress.Maximum = _packDownloader!.Length;
          StatusProgress.Current = _packDownloader.DownloadedLength;
          break;

        case States.Expanding:
          if (_packDeploy != null)
          {
            StatusProgress.Maximum = _packDeploy!.MaxProgress;
            StatusProgress.Current = _packDeploy!.Progress;
          }
          else
            StatusProgress.Current = 0;
          break;

        case States.Finished:
          break;

        default:
          StatusProgress.Current = 0;
          break;
      }
    }

    /// <summary>
    /// Only Downloading and Expanding have a worker to stop; in any other state the call does
    /// nothing.
    /// </summary>
    public void Cancel()
    {
      switch (_state)
      {
        case States.Downloading:
          _packDownloader!.Cancel();
          ChangeState(States.Cancelled);
          break;

        case States.Expanding:
          _packDeploy!.Cancel();
          ChangeState(States.Cancelled);
          break;
      }
    }

    public class Progress
    {
      public long Maximum { get; internal set; }
      public long Current { get; internal set; }
    }

    /// <summary>
    /// Preparing is the default value of _state, so a new machine starts there without any
    /// ChangeState call.
    /// </summary>
    public enum States
    {
      Preparing,
      VerifyDotnet,
      VerifyConnection,
      Downloading,
      Expanding,
      Cancelled,
      Finished
    }

    public delegate void ChangeStateHandler(States newState);
    public delegate void TraceHandler(string traceLine);
    public delegate void StoppedProcessHandler(string message, bool result);
  }
}
