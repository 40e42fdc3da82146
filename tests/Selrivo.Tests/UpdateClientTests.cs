/*
 * Runs the update client as a child process under mono against a temporary install folder, serving
 * its manifest and pack from a local HttpListener. xUnit creates one instance per test, so each
 * test gets its own temp folder and port. The constructor starts the listener and a background
 * serve loop, and the test writes the files to serve under site. Dispose closes the listener,
 * which ends the loop, and then deletes the whole folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// Roda o UpdateClient.exe (net48) no mono, sem janela, contra um manifesto e um pacote servidos de uma pasta em 127.0.0.1.
/// </summary>
public class UpdateClientTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "updateclient-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public UpdateClientTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "site"));
        var port = FreePort();
        _root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the OS choose a free port, which is read back and released for
        // the HttpListener to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends this loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // A request path maps straight onto a file under site, so /version-info.json and the
            // relative PackUrl pack-3.0.2.zip both resolve there. Anything missing gets a 404.
            var file = Path.Combine(_folder, "site", context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    private (int ExitCode, string Output) RunUpdateClient(string install)
    {
        var exe = Path.Combine(WebApiStandIn.RepoRoot, "010_UpdateClient", "bin", "Debug", "net48", "UpdateClient.exe");
        var start = new ProcessStartInfo("mono")
        {
            ArgumentList = { exe, "--base", install + "/", "--owner", "RenviTiaGuard", "--owner-args", "",
                "--packs", Path.Combine(_folder, "packs"), "--version-info", _root + "version-info.json" },
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Output is read asynchronously before waiting, so a full pipe cannot stall the child. A
        // run longer than 60 seconds fails the assert.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result);
    }

    [Fact]
    public void UpdateDeploysThePackOverTheInstallFolder()
    {
        var install = Path.Combine(_folder, "install");
        Directory.CreateDirectory(install);
        // The installed 3.0.1 is below the manifest's 3.0.2. The pack overwrites versao.txt and
        // adds bin/novo.txt, which the asserts below check.
        File.WriteAllText(Path.Combine(install, "versao.txt"), "3.0.1");
        using (var zip = ZipFile.Open(Path.Combine(_folder, "site", "pack-3.0.2.zip"), ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("versao.txt").Open())) w.Write("3.0.2");
            using (var w = new StreamWriter(zip.CreateEntry("bin/novo.txt").Open())) w.Write("novo");
        }
        File.WriteAllText(Path.Combine(_folder, "site", "version-info.json"), """{"Version":"3.0.2","PackUrl":"pack-3.0.2.zip"}""");

        var (exitCode, output) = RunUpdateClient(install);

        Assert.Equal(0, exitCode);
        Assert.Contains("Atualização finalizada com sucesso!", output);
        Assert.Equal("3.0.2", File.ReadAllText(Path.Combine(install, "versao.txt")));
        Assert.Equal("novo", File.ReadAllText(Path.Combine(install, "bin", "novo.txt")));
    }

    [Fact]
    public void UpdateStopsWithFailureWithoutTheVersionInfo()
    {
        // Nothing is written under site, so the manifest request gets a 404.
        var (exitCode, output) = RunUpdateClient(Path.Combine(_folder, "install"));

        Assert.Equal(1, exitCode);
        Assert.Contains("Não foi possível obter as informações da atualização.", output);
    }

    [Fact]
    public void UpdateStopsWithFailureWhenThePackIsMissing()
    {
        // The manifest is served but pack-3.0.2.zip is not, so only the pack download gets a 404.
        File.WriteAllText(Path.Combine(_folder, "site", "version-info.json"), """{"Version":"3.0.2","PackUrl":"pack-3.0.2.zip"}""");

        var (exitCode, output) = RunUpdateClient(Path.Combine(_folder, "install"));

        Assert.Equal(1, exitCode);
        Assert.Contains("Erro na Atualização", output);
        // This test never creates the install folder, and a failed pack download must not create
        // it either.
        Assert.False(Directory.Exists(Path.Combine(_folder, "install")));
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_folder, true);
    }
}
