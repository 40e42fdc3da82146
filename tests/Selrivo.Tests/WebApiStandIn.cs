/*
 * Starts the stubs/WebApi server once per test run as a child dotnet process on a free loopback
 * port and waits until it answers. It then points the settings and the WebApiConnection user at
 * that server. Reading Root triggers all of this through the Lazy, so callers read it before
 * touching the database.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Selrivo.Core.Commom;
using Selrivo.Core.Database.WebDbCast;

namespace Selrivo.Tests;

/// <summary>
/// Sobe stubs/WebApi numa porta livre de 127.0.0.1 (uma vez por execução dos testes) e aponta as
/// configurações e a WebApiConnection para ele.
/// </summary>
public static class WebApiStandIn
{
    private static readonly Lazy<string> _root = new(Start);

    public static string RepoRoot
    {
        get
        {
            // Walks up from the test output folder, one parent at a time, until it reaches the
            // folder that holds Selrivo.slnx.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Selrivo.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>Raiz do substituto, ex. http://127.0.0.1:40123 (a Web API fica em Root + "/api").</summary>
    public static string Root => _root.Value;

    /// <summary>
    /// A new folder for each run holds the server's storage and machines folders, so no data
    /// carries over from earlier runs.
    /// </summary>
    public static string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "webapi-tests-" + Guid.NewGuid().ToString("N"));

    private static string Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = $"http://127.0.0.1:{port}";
        var stub = Path.Combine(RepoRoot, "stubs", "WebApi");
        Directory.CreateDirectory(Path.Combine(DataFolder, "machines"));
        var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(stub, "bin", "Debug", "net10.0", "WebApi.dll"), "--urls", root,
                "--StorageFolder", Path.Combine(DataFolder, "storage"), "--MachinesFolder", Path.Combine(DataFolder, "machines") },
            WorkingDirectory = stub,
            RedirectStandardOutput = true,
        });
        // Output is drained and dropped so the server never blocks on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        // The server and its child processes are killed when the test process exits. Errors at
        // that point are ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };

        using var http = new HttpClient();
        // Polls up to 100 times, 200 ms apart, for about 20 seconds. Any HTTP response, even an
        // error status, counts as ready, since only a failed connection throws.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(root + "/api/machines/online").Result.Dispose();
                break;
            }
            catch
            {
                Thread.Sleep(200);
            }
        }

        // This override persists in TestSettings, so later loads keep this address.
        TestSettings.Load(new Dictionary<string, string> { ["RenviTiaConfig:RenviTiaWebApi:ApiAddress"] = root + "/api" });
        var settings = Core.Commom.SingletonPattern<Core.Commom.Settings.LanlaRiaConfig>.Instance.Settings;
        SingletonPattern<WebApiConnection>.Instance.DefineUser(settings.RenviTiaWebApi.UserName, settings.RenviTiaWebApi.Password);
        return root;
    }
}
