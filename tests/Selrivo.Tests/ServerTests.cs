using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.SignalR.Client;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.Lib;
using Selrivo.Core.Lib.Operations;
using Xunit;

namespace Selrivo.Tests;

/// <summary>
/// O RenviTiaServer de verdade, iniciado contra o substituto da Web API, com as operações que o
/// cadastro (arquivo da máquina no substituto) lhe dá.
/// </summary>
public class ServerTests
{
    private static readonly string MachineId = "renvitia-test-" + Guid.NewGuid().ToString("N")[..8];
    private static readonly ConcurrentQueue<string> Output = new();
    private static readonly Lazy<int> HubPort = new(StartServer);

    private static int StartServer()
    {
        _ = WebApiStandIn.Root;
        // The file name uses MachineId, the same id passed below as
        // RenviTiaConfig__RenviTiaServer.
        File.WriteAllText(Path.Combine(WebApiStandIn.DataFolder, "machines", MachineId + ".json"),
            "{\"operations\":[\"online\",\"signalr\",\"greedy\"]}");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo(Path.Combine(WebApiStandIn.RepoRoot, "009_SelrivoCore", "src", "ServiceApp", "bin", "Debug", "net10.0", "RenviTiaServer"))
        {
            RedirectStandardOutput = true,
        };
        // Double underscores in environment variable names map to nested configuration keys, so
        // this sets RenviTiaConfig:RenviTiaWebApi:ApiAddress.
        start.Environment["RenviTiaConfig__RenviTiaWebApi__ApiAddress"] = WebApiStandIn.Root + "/api";
        start.Environment["RenviTiaConfig__LocalSignalRPort"] = port.ToString();
        start.Environment["RenviTiaConfig__RenviTiaServer"] = MachineId;
        start.Environment["RenviTiaConfig__WorkDirectory"] = Path.Combine(WebApiStandIn.DataFolder, MachineId);
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };
        // Waits up to 60 s for the ready line. The hub port is returned only after it appears.
        WaitFor(() => Output.Any(x => x.Contains("Server Rodando")), 60);
        return port;
    }

    private static void WaitFor(Func<bool> condition, int seconds)
    {
        // seconds × 5 checks, 200 ms apart, then one final assert.
        for (var i = 0; i < seconds * 5 && !condition(); i++)
            Thread.Sleep(200);
        Assert.True(condition());
    }

    [Fact]
    public async Task ServerStartsWithTheRegistryConfigurationAndAnswersTheLocalHub()
    {
        var hub = $"http://localhost:{HubPort.Value}/lanlaria";

        Assert.Contains(Output, x => x.Contains("Inicializando Daemon"));
        // EndsWith also fixes the order of the listed operations.
        Assert.Contains(Output, x => x.EndsWith("Operacoes configuradas: online, signalr, greedy"));
        // signalr, greedy, online, cache local e o laço de estado
        // O laço de estado loga a contagem a cada mudança: os laços sobem um a um.
        WaitFor(() => Output.Any(x => x.EndsWith("Server Rodando 5")), 30);
        using (var http = new HttpClient())
        {
            // The test process's own WebApiConnection token authorizes the query for online
            // machines.
            http.DefaultRequestHeaders.Authorization = new("Bearer", await SingletonPattern<WebApiConnection>.Instance.GetTokenAsync());
            Assert.Contains(MachineId, await http.GetStringAsync(WebApiStandIn.Root + "/api/machines/online"));
        }

        var prepared = new TaskCompletionSource();
        // The session query value registers this connection for sessao-1, which is checked later
        // through the Web API hub.
        await using var gui = new HubConnectionBuilder().WithUrl(hub + "?session=sessao-1").Build();
        gui.On("PrepareToUpdate", () => prepared.TrySetResult());
        await gui.StartAsync();
        await using var guard = new HubConnectionBuilder().WithUrl(hub).Build();
        await guard.StartAsync();

        // Só pode atualizar sem CoverProcess calculando (um de outro teste pode estar terminando, ou o servidor
        // pode iniciar outro por um instante): pergunta até a resposta ser sim.
        WaitFor(() => guard.InvokeAsync<bool>("CanUpdateNow").Result, 60);
        // The call is made on the guard connection, and the GUI connection must receive
        // PrepareToUpdate within 10 s.
        await guard.InvokeAsync("PrepareToUpdate");
        await prepared.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A plataforma pergunta, pelo hub da Web API, se a sessão tem servidor e GUI; o servidor responde pelo hub local.
        var token = await SingletonPattern<WebApiConnection>.Instance.GetTokenAsync();
        await using var web = new HubConnectionBuilder().WithUrl(WebApiStandIn.Root + "/lanlaria", o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
        var status = new TaskCompletionSource<LocalServerStatus>();
        web.On<LocalServerStatus>("CallbackClientServerStatus", x => status.TrySetResult(x));
        await web.StartAsync();
        // O servidor pode ainda estar entrando no hub da Web API: pergunta de novo a cada segundo.
        for (var i = 0; i < 20 && !status.Task.IsCompleted; i++)
        {
            await web.InvokeAsync("GetClientServerStatus", "sessao-1");
            await Task.WhenAny(status.Task, Task.Delay(1000));
        }
        // Passes only if a status arrived that reports both the server and the GUI for sessao-1.
        Assert.True(status.Task.IsCompleted && status.Task.Result.HasService && status.Task.Result.HasGui);
    }

    [Fact]
    public async Task WaitingTaskIsSolvedByTheServerThroughCoverProcess()
    {
        _ = HubPort.Value;
        var db = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        // O CoverProcess entra na Web API com o token de servidor gravado para esta máquina.
        var saved = File.Exists(ServerTokenStore.FilePath) ? File.ReadAllBytes(ServerTokenStore.FilePath) : null;
        ServerTokenStore.Save(MachineId, await SingletonPattern<WebApiConnection>.Instance.GetTokenAsync(), DateTime.UtcNow.AddHours(1));
        try
        {
            // The cover-solutions entry holds v, k, m and t matching the key 10-6-5-4. It is
            // written before the waiting task with the same key.
            await db.Document("methods/GreeAlg/cover-solutions/10-6-5-4").SetAsync(new Dictionary<string, object> { ["v"] = 10, ["k"] = 6, ["m"] = 5, ["t"] = 4, ["status"] = 0 });
            await db.Document("methods/GreeAlg/waiting-tasks/10-6-5-4").SetAsync(new Dictionary<string, object> { ["status"] = 0 });

            IDictionary<string, object> entry = null;
            WaitFor(() => (entry = db.Document("methods/GreeAlg/cover-solutions/10-6-5-4").GetSnapshotAsync().Result.ToDictionary()).ContainsKey("file-name"), 60);
            Assert.True(File.Exists(Path.Combine(WebApiStandIn.DataFolder, "storage", "covers", "GreeAlg", (string)entry["file-name"])));
            // The task must also be gone from processing-tasks and from waiting-tasks.
            WaitFor(() => !db.Document("methods/GreeAlg/processing-tasks/10-6-5-4").GetSnapshotAsync().Result.Exists, 30);
            Assert.False((await db.Document("methods/GreeAlg/waiting-tasks/10-6-5-4").GetSnapshotAsync()).Exists);
        }
        finally
        {
            if (saved == null) ServerTokenStore.Delete();
            else File.WriteAllBytes(ServerTokenStore.FilePath, saved);
        }
    }

    [Fact]
    public async Task OneWaitingTasksSnapshotStartsOnlyWhatTheFreeMemoryHolds()
    {
        _ = WebApiStandIn.Root;
        var db = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        var operation = new SimulatedAnnealingOperation();
        // Cada tarefa cabe sozinha na memória livre; as duas juntas não.
        var memory = (SingletonPattern<PerformanceManager>.Instance.GetFreeMemory() - SingletonPattern<PerformanceManager>.Instance.FreeMemoryRequired) * 2 / 3;
        foreach (var key in new[] { "31-6-5-4", "32-6-5-4" })
            await db.Document("methods/SimAnn/waiting-tasks/" + key).SetAsync(new Dictionary<string, object> { ["status"] = 0, ["memory"] = memory });
        // Calls the non-public snapshot handler through reflection, with both tasks in one
        // snapshot.
        typeof(BaseMethodOperation).GetMethod("WaitingTasksArrivedTasksArrived", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(operation, new object[] { await db.Collection("methods/SimAnn/waiting-tasks").GetSnapshotAsync() });

        WaitFor(() => db.Collection("methods/SimAnn/waiting-tasks").GetSnapshotAsync().Result.Count < 2, 10);
        // The extra second gives time for the second task to start if it was going to. The counts
        // below must still show one task in each collection.
        Thread.Sleep(1000);
        Assert.Equal(1, (await db.Collection("methods/SimAnn/processing-tasks").GetSnapshotAsync()).Count);
        Assert.Equal(1, (await db.Collection("methods/SimAnn/waiting-tasks").GetSnapshotAsync()).Count);
    }

    [Fact]
    public void OnLineAppliesTheRegistryConfigurationAndRoles()
    {
        _ = WebApiStandIn.Root;
        // Keyed by MachineIdentifier.GetMachineId() rather than MachineId, for the operation run
        // below in this test process.
        File.WriteAllText(Path.Combine(WebApiStandIn.DataFolder, "machines", MachineIdentifier.GetMachineId() + ".json"),
            "{\"operations\":[\"online\",\"greedy\",\"SPLOTOINV\"],\"ownedOperations\":[\"cleanTrash\"],\"isPrimaryServer\":true}");

        new OnLineOperatation().Execute();

        Assert.Equal(new[] { "online", "greedy", "SPLOTOINV" }, ServerConfigurationStore.EffectiveOperations);
        // The cover methods enabled by these operations are exactly GreeAlg and MetInvRenvitia.
        Assert.Equal(new[] { "GreeAlg", "MetInvRenvitia" }, ServerOperations.EnabledCoverMethods(ServerConfigurationStore.EffectiveOperations).OrderBy(x => x));
        Assert.True(MachineRoles.IsPrimaryServer);
        // Matches cleanTrash despite the different letter case, while Resultados is not owned.
        Assert.True(MachineRoles.Owns("cleantrash"));
        Assert.False(MachineRoles.Owns(ServerOperations.Resultados));
    }
}
