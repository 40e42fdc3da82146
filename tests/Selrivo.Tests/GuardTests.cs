/*
 * Checks the update guard from outside, in two ways. One test serves a version manifest from a
 * local HttpListener and checks how UpdateManager ranks it. The other runs the built
 * RenviTiaGuard.dll with a shell script standing in for the server and reads the lines that script
 * writes. The first test sets the static Updater.VersionInfoUrl to the listener and resets it to
 * null in finally. Other tests in the process would otherwise still use that URL.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selrivo.Core.Application.Updates;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// RenviTiaGuard: a versão do manifesto servido em 127.0.0.1 decide a atualização (pela ordem de UpdateStatus,
/// como o Worker a lê) e o servidor que sai é iniciado de novo.
/// </summary>
public class GuardTests
{
    [Fact]
    public async Task UpdateIsDueOnlyWhenTheServedVersionIsNewer()
    {
        // Binding port 0 makes the OS choose a free loopback port. The port is read back and the
        // socket released so HttpListener can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The listener loop captures this variable. UpdateDue sets it before each check, so each
        // response carries the version under test.
        var version = "";
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        http.Start();
        // Background loop that answers each request, whatever its path, with a JSON manifest built
        // from the current version.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"Version\":\"" + version + "\",\"PackUrl\":\"pack.zip\"}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        async Task<bool> UpdateDue(string served)
        {
            version = served;
            var status = await new UpdateManager().GetUpdateStatusAsync();
            // Compares the numeric enum values, so every status ordered at or after
            // AtualizacaoDisponivelClienteBaixando counts as an update being due.
            return (int)status >= (int)UpdateStatus.AtualizacaoDisponivelClienteBaixando;
        }

        try
        {
            Updater.VersionInfoUrl = $"http://127.0.0.1:{port}/version.json";
            var installed = UpdateManager.InstalledVersion;
            Assert.True(await UpdateDue(new Version(installed.Major, installed.Minor, installed.Build, installed.Revision + 1).ToString()));
            // The same version as the one installed must not count as due.
            Assert.False(await UpdateDue(installed.ToString()));
        }
        finally
        {
            Updater.VersionInfoUrl = null;
        }
    }

    [Fact]
    public void GuardStartsTheServerAgainAfterItExits()
    {
        // A unique temp folder per run, passed to the guard as LANLARIA_ROOT.
        var root = Path.Combine(Path.GetTempPath(), "guard-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var starts = Path.Combine(root, "starts.txt");
        // No lugar do RenviTiaServer: anota cada início e sai com o código de reinício (3).
        var server = Path.Combine(root, "RenviTiaServer");
        // Ainda sem permissão de execução: o primeiro início falha e o Guard tenta de novo.
        File.WriteAllText(server, $"#!/bin/sh\necho \"$1 $2 $RENVITIA_SUPERVISED\" >> '{starts}'\nexit 3\n");

        // The guard is run from the repository's Debug build output, so that project must be built
        // first.
        var guardFolder = Path.Combine(WebApiStandIn.RepoRoot, "008_SelrivoCore", "bin", "Debug", "net10.0");
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(guardFolder, "RenviTiaGuard.dll") }, RedirectStandardOutput = true };
        start.Environment["LANLARIA_ROOT"] = root;
        start.Environment["AppSettings__ClientUpdates"] = "false";
        using var guard = Process.Start(start)!;
        var failed = new ManualResetEventSlim();
        // Set on the first log line that reports a failed start.
        guard.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Erro ao iniciar") == true) failed.Set(); };
        guard.BeginOutputReadLine();
        try
        {
            Assert.True(failed.Wait(20000));
            // Sets owner read, write and execute, and read and execute for group and others, so
            // the guard's next retry can run the script.
            File.SetUnixFileMode(server, (UnixFileMode)0b111_101_101);
            // Polls up to 100 × 200 ms, about 20 s, until two starts are logged, which proves the
            // guard started the script again after it exited.
            for (var i = 0; i < 100 && (!File.Exists(starts) || File.ReadAllLines(starts).Length < 2); i++)
                Thread.Sleep(200);
            // Each logged line joins the first two arguments and RENVITIA_SUPERVISED with spaces.
            // Both starts must read the same.
            Assert.Equal(new[] { "daemon -is guard", "daemon -is guard" }, File.ReadAllLines(starts).Take(2));
        }
        finally
        {
            // Kill(true) also ends the guard's child processes before the folder is deleted.
            guard.Kill(true);
            Directory.Delete(root, true);
        }
    }
}
