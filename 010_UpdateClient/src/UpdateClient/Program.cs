/*
 * Entry point. It reads the command-line options, sets the static base directory and manifest URL,
 * builds a single UpdateMachine and runs it either in FrmMain or on the console. The exit code is
 * 0 on success, 1 on failure and 2 when --base is missing.
 */
using System.Windows.Forms;
using Selrivo.Core.Application.Updates;

namespace UpdateClient
{
  static class Program
  {
    /// <summary>
    /// UpdateClient --base &lt;pasta da instalação/&gt; --owner &lt;processo dono&gt; --owner-args "&lt;args&gt;" --packs &lt;pasta&gt;
    ///   [--gui] [--version-info &lt;endereço do manifesto&gt;]
    /// Saída 0 quando a atualização termina com sucesso.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
      string? Arg(string name)
      {
        var i = Array.IndexOf(args, name);
        // Returns the argument after the flag. For example, with --packs at index 3 of 5 arguments
        // it gives args[4]. A missing flag, or one in last place, gives null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
      }

      var baseDirectory = Arg("--base");
      if (baseDirectory == null)
      {
        Console.WriteLine("Uso: UpdateClient --base <pasta/> --owner <processo> --owner-args \"<args>\" --packs <pasta> [--gui] [--version-info <url>]");
        return 2;
      }

      UpdateMachine.BaseDirectory = baseDirectory;
      // A --version-info argument overrides the URL from the application settings.
      Updater.VersionInfoUrl = Arg("--version-info") ?? Properties.Settings.Default.VersionInfoUrl;
      bool withGui = args.Contains("--gui");
      var updateMachine = new UpdateMachine(Arg("--packs") ?? Path.GetTempPath(), Arg("--owner") ?? "", Arg("--owner-args") ?? "", withGui);

      if (withGui)
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new FrmMain(updateMachine);
        Application.Run(form);
        return form.Success ? 0 : 1;
      }

      // In console mode the result comes from OnStoppedProcess, and Main blocks on this task's
      // Result for the exit code. TrySetResult ignores any second stop report.
      var stopped = new TaskCompletionSource<bool>();
      updateMachine.OnTrace += Console.WriteLine;
      updateMachine.OnStoppedProcess += (message, result) =>
      {
        Console.WriteLine(message);
        stopped.TrySetResult(result);
      };

      try
      {
        updateMachine.StartAsync().Wait();
      }
      catch (Exception ex)
      {
        // Wait wraps failures in an AggregateException, so GetBaseException is used to print the
        // inner message.
        Console.WriteLine($"Erro na Atualização: {ex.GetBaseException().Message}");
        return 1;
      }

      return stopped.Task.Result ? 0 : 1;
    }
  }
}
