/*
 * Decides whether a .NET shared runtime (Windows Desktop or ASP.NET Core) at or above a required
 * version is present by reading the dotnet setup keys under HKLM. When it is missing, it downloads
 * an installer from a URL the caller supplies and runs it elevated and silently. The Ensure
 * methods check first, install only when needed, then read the registry again, so success means
 * the runtime is actually visible. Progress and errors go to the caller's log callback instead of
 * being thrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace Selrivo.Core.Application.Updates
{
  public static class DotNetRuntimeChecker
  {
    /// <summary>
    /// Returns true at once when the runtime is already present. Otherwise it installs and checks
    /// again, so an installer that exits with 0 but leaves no matching registry entry still yields
    /// false.
    /// </summary>
    public static bool EnsureDesktopRuntimeInstalled(string version, string url, Action<string> log)
    {
      if (IsDesktopRuntimeInstalledOrGreater(version))
      {
        log($"✔️ .NET Desktop Runtime {version}+ já está instalado.");
        return true;
      }

      return DownloadAndInstall(url, version, "Desktop", log) &&
             IsDesktopRuntimeInstalledOrGreater(version);
    }

    public static bool EnsureAspNetRuntimeInstalled(string version, string url, Action<string> log)
    {
      if (IsAspNetRuntimeInstalledOrGreater(version))
      {
        log($"✔️ .NET ASP.NET Runtime {version}+ já está instalado.");
        return true;
      }

      return DownloadAndInstall(url, version, "ASP.NET", log) &&
             IsAspNetRuntimeInstalledOrGreater(version);
    }

    public static bool IsDesktopRuntimeInstalledOrGreater(string requiredVersion)
    {
      return IsRuntimeInstalledOrGreater("Microsoft.WindowsDesktop.App", requiredVersion);
    }

    public static bool IsAspNetRuntimeInstalledOrGreater(string requiredVersion)
    {
      return IsRuntimeInstalledOrGreater("Microsoft.AspNetCore.App", requiredVersion);
    }


    private static bool IsRuntimeInstalledOrGreater(string runtimeName, string requiredVersion)
    {
      var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
      // The native and WOW6432Node copies of the setup key are both read and their entries pooled.
      // A path whose key does not exist is dropped by the null filter.
      var registryPaths = new[]
      {
        $@"SOFTWARE\dotnet\Setup\InstalledVersions\{arch}\sharedfx\{runtimeName}",
        $@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\{arch}\sharedfx\{runtimeName}"
      };

      var versions = registryPaths
        .Select(Registry.LocalMachine.OpenSubKey)
        .Where(key => key != null)
        .SelectMany(key => {
          // Each value name under the key is taken as an installed version. Names that
          // Version.TryParse rejects, such as a preview tag like 9.0.0-preview.1, are skipped, and
          // the key is disposed once its list is built.
          using (key!)
            return key!.GetValueNames()
                      .Select(v => Version.TryParse(v, out var ver) ? ver : null)
                      .Where(v => v != null)
                      .ToList();
        })
        .ToList();

      if (versions.Count == 0)
        return false;

      // Versions are compared component by component, so with 8.0.7 required an installed 8.0.10
      // passes and 8.0.6 does not. A required version that cannot be parsed makes the check fail
      // rather than throw.
      return Version.TryParse(requiredVersion, out var required) &&
             versions.Any(v => v >= required);
    }

    private static bool DownloadAndInstall(string url, string version, string label, Action<string> log)
    {
      try
      {
        log($"⬇️ Baixando .NET {label} Runtime {version}...");
        // The installer is saved in the temp folder under a name built from the lower-cased label
        // and the version, e.g. dotnet-asp.net-8.0.7.exe.
        var installerPath = Path.Combine(Path.GetTempPath(), $"dotnet-{label.ToLower()}-{version}.exe");

        using (var wc = new WebClient())
          wc.DownloadFile(url, installerPath);

        log($"⚙️ Instalando .NET {label} Runtime {version}...");
        // Shell execution with the runas verb asks Windows for elevation. The quiet and norestart
        // switches keep the installer's UI hidden and stop it from rebooting the machine.
        var psi = new ProcessStartInfo
        {
          FileName = installerPath,
          Arguments = "/install /quiet /norestart",
          UseShellExecute = true,
          Verb = "runas"
        };

        var proc = Process.Start(psi);
        proc?.WaitForExit();

        // A process that could not be started, or that ends with any non-zero exit code, counts as
        // failure. The code is logged, or desconhecido when no process came back.
        if (proc == null || proc.ExitCode != 0)
        {
          log($"❌ Instalador do .NET {label} Runtime {version} retornou código {proc?.ExitCode.ToString() ?? "desconhecido"}.");
          return false;
        }

        log($"✅ Instalação do .NET {label} Runtime {version} concluída.");
        return true;
      }
      catch (Exception ex)
      {
        // Any exception from the download or the launch is logged with its message and reported as
        // false.
        log($"❌ Falha ao instalar .NET {label} Runtime {version}: {ex.Message}");
        return false;
      }
    }

    private static bool IsRuntimeInstalledOrGreater_feitopelaIA_testarnatesdeusar(string runtimeName, string requiredVersion)
    {
      // 1. Verifica no registro (opção mais rápida, mas pode não incluir versões coexistentes)
      var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
      var regKeyPath = $@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\{arch}\sharedfx\{runtimeName}";
      using var key = Registry.LocalMachine.OpenSubKey(regKeyPath);
      var versionsFromRegistry = key?.GetValueNames()
                                    .Select(v => Version.TryParse(v, out var ver) ? ver : null)
                                    .Where(v => v != null)
                                    .ToList() ?? new List<Version?>();

      // 2. Compara com a versão requerida
      if (Version.TryParse(requiredVersion, out var requiredFromRegistry) &&
          versionsFromRegistry.Any(v => v >= requiredFromRegistry))
        return true;

      // 3. Chama dotnet --list-runtimes para obter lista completa
      return IsRuntimeListedByDotnet(runtimeName, requiredVersion);
    }

    /// <summary>
    /// Runs dotnet --list-runtimes, keeps output lines that start with the runtime name plus a
    /// space, and parses the second space-separated field as the version. A missing dotnet
    /// executable or any other exception yields false.
    /// </summary>
    private static bool IsRuntimeListedByDotnet(string runtimeName, string requiredVersion)
    {
      try
      {
        var psi = new ProcessStartInfo
        {
          FileName = "dotnet",
          Arguments = "--list-runtimes",
          RedirectStandardOutput = true,
          UseShellExecute = false,
          CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        using var reader = proc.StandardOutput;
        var output = reader.ReadToEnd();
        proc.WaitForExit();

        // Filtra linhas que são do runtime desejado, ex: "Microsoft.AspNetCore.App 9.0.7 [C:\...]"
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                          .Where(l => l.StartsWith(runtimeName + " "));

        if (!Version.TryParse(requiredVersion, out var required))
          return false;

        return lines.Any(line =>
        {
          var parts = line.Split(' ');
          if (parts.Length < 2) return false;

          return Version.TryParse(parts.Skip(1).FirstOrDefault(), out var installed)
                 && installed >= required;
        });
      }
      catch
      {
        return false;
      }
    }
  }
}
