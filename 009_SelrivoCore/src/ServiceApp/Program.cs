/*
 * Starts the service process by installing handlers that log and report otherwise unhandled
 * exceptions, loading layered configuration, and returning at once when another process already
 * holds the mutex for the same configured server. For the server tier it installs token hooks on
 * the shared WebApiConnection, and it blocks until a valid server token exists when no user name
 * is configured. It then refreshes tier and operations from the registration service, builds the
 * web host, optionally starts a loopback-only SignalR hub, and hands control to OperationsManager.
 * A later change to the configured work directory requests a restart.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.ServiceApp.Operations;
using Selrivo.Core.ServiceApp;
using Selrivo.Lib.Utils;
using Selrivo.Core.Lib.Signalr;
using Ore.Core.Lib.Config;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Selrivo.Core.Commom.Debugger;
using Sentry;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Sentry.AspNetCore;

namespace Selrivo.Core.ServiceApp
{
    internal class Program
    {
        private static IHost _signalRHost;
        /// <summary>
        /// Passed to the local SignalR host's StartAsync, where cancelling it would abort that
        /// startup.
        /// </summary>
        private static CancellationTokenSource _signalRCts = new CancellationTokenSource();

        public static IHostBuilder CreateHostBuilder(string[] args, IConfiguration config) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration(configBuilder =>
                {
                    // Clearing the default sources (content-root appsettings, environment
                    // variables, command line) makes the host see only the configuration built in
                    // Main, in its order.
                    configBuilder.Sources.Clear();
                    configBuilder.AddConfiguration(config);
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Ore.Core.Lib.Config.StartupDesktop>();

                    // Sentry is added to the web host only when a non-blank DSN is configured, and
                    // SampleRate 1.0 sends every captured event.
                    var sentryDsn = config["Sentry:Dsn"];
                    if (!string.IsNullOrWhiteSpace(sentryDsn))
                    {
                        webBuilder.UseSentry(o =>
                        {
                            o.Dsn = sentryDsn;
                            o.Debug = false;
                            o.SampleRate = 1.0f;
                        });
                    }
                });

        static void Main(string[] args)
        {
            // Registered before any configuration is read, so failures during startup are logged
            // too.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var ex = (Exception)e.ExceptionObject;
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Exceção não tratada:");
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, ex.ToString());
                SentrySdk.CaptureException(ex);
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Exceção não observada em Task:");
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, e.Exception.ToString());
                SentrySdk.CaptureException(e.Exception);

                // Marking the exception observed keeps it from escalating under a runtime setting
                // that makes unobserved task exceptions fatal.
                e.SetObserved();
            };

            try
            {
                #region Configurações
                var installDirectory = InstallLayout.SharedSettingsDirectory;
                // Later sources override earlier ones for the same key: appsettings.json
                // (required), then appsettings.Custom.json, then the machine settings file, then
                // environment variables. Only appsettings.json and the machine file reload on
                // change, and those reloads are what WatchWorkDirectory reacts to.
                var builder = new ConfigurationBuilder()
                        .SetBasePath(installDirectory)
                            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                            .AddJsonFile($"appsettings.Custom.json", optional: true)
                            .AddJsonFile(MachineSettings.FilePath, optional: true, reloadOnChange: true)
                            .AddEnvironmentVariables();
                var config = builder.Build();

                SingletonPattern<LanlaRiaConfig>.Instance.Load(config);
                LanlaRiaSettings settings = SingletonPattern<LanlaRiaConfig>.Instance.Settings;

                // The work directory loaded at this point is the baseline that every later reload
                // is compared against.
                WatchWorkDirectory(config, settings.WorkDirectory);

                var mutexName = LocalIpcNames.ServerInstanceMutex(settings.RenviTiaServer);
                // The mutex name depends on RenviTiaServer, so a second process for the same server
                // returns at once. The using keeps ownership until Main returns.
                using var appMutex = new Mutex(true, mutexName, out var isNewInstance);
                if (!isNewInstance)
                {
                    // another instance of this server already owns the local settings
                    return;
                }

                // Both values are null when the RenviTiaWebApi section is absent. For a server tier,
                // that is the signed-out case waited on below.
                SingletonPattern<WebApiConnection>.Instance.DefineUser(
                    settings.RenviTiaWebApi?.UserName,
                    settings.RenviTiaWebApi?.Password);

                // Only the server tier installs these delegates; for other tiers this code leaves
                // WebApiConnection's token hooks unset.
                if (settings.ServerTier == ServerTiers.Server)
                {
                    //Tier Server: troca o token de USUARIO por um token de SERVIDOR
                    //vinculado a esta maquina.
                    SingletonPattern<WebApiConnection>.Instance.ServerTokenExchange =
                        userToken => SingletonPattern<WebApiConnection>.Instance.ExchangeForServerTokenAsync(
                            userToken,
                            Selrivo.Core.Commom.Machines.MachineIdentifier.GetMachineId());

                    //A cada chamada: le o token gravado nesta maquina. Se nao ha token
                    //valido, segue sem token.
                    SingletonPattern<WebApiConnection>.Instance.ServerTokenProvider = () =>
                    {
                        // Runs on every call, so a token saved or renewed by the desktop app is
                        // picked up without a restart; a null return means the request goes out
                        // without a token.
                        var stored = Selrivo.Core.Commom.Machines.ServerTokenStore.TryLoad();
                        if (stored == null)
                        {
                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated,
                                "Sem credencial: faca login no aplicativo LanlaRia nesta maquina para ativar o servidor local." +
                                $" (esperado em {Selrivo.Core.Commom.Machines.ServerTokenStore.FilePath})");
                            return null;
                        }

                        // A case-insensitive match against this machine's identifier turns away a
                        // token file that was written on another machine.
                        if (!string.Equals(stored.MachineId, Selrivo.Core.Commom.Machines.MachineIdentifier.GetMachineId(),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated,
                                $"Token gravado e' de outra maquina ({stored.MachineId}); faca login no aplicativo de novo.");
                            return null;
                        }

                        // A token whose expiry equals the current UTC time already counts as
                        // expired.
                        if (stored.ExpiresAtUtc <= DateTime.UtcNow)
                        {
                            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Token de servidor expirado: faca login no aplicativo para renovar.");
                            return null;
                        }

                        return stored.Token;
                    };
                }

                // Modo deslogado: um servidor sem credencial (tier servidor) espera até
                // existir um token de servidor válido gravado nesta máquina; aí prossegue.
                if (settings.ServerTier == ServerTiers.Server)
                {
                    // With a configured user name, startup continues without waiting for a server
                    // token.
                    if (string.IsNullOrEmpty(settings.RenviTiaWebApi?.UserName))
                    {
                        Program.WaitForServerToken();
                    }
                }

                // Fonte de verdade from server: os ajustes locais são apenas cache.
                // Se o cadastro responder, aplico já; senão, sigo com o
                // último conhecido. Fica antes do Hub para ninguém rodar config velha.
                BootstrapServerConfiguration();

                CreateHostBuilder(args, config).Build();
                SingletonPattern<DatabaseManager>.Instance.WorkDirectory = AllThingsManager.Instance.WorkDirectory;

                // Added process-wide for HttpWebRequest-based calls: a certificate passes with no
                // policy errors, or when the chain error is the only error and the request URI is
                // a loopback address. A name mismatch or a missing certificate, alone or together
                // with a chain error, is rejected.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == SslPolicyErrors.None)
                        return true;

                    // Permite o certificado autoassinado apenas em conexões locais
                    return sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors
                        && sender is HttpWebRequest request
                        && request.RequestUri.IsLoopback;
                };
                #endregion

                if (settings.RunsLocalSignalRServer)
                {
                    // GetResult rethrows the original exception, such as an out-of-range port,
                    // which then reaches the catch below; the hub is listening before operations
                    // start.
                    StartSignalRServer(settings.LocalSignalRPort).GetAwaiter().GetResult();
                }

                var operationsManager = new OperationsManager();
                // When Execute returns, Main returns and the using declaration releases the mutex.
                operationsManager.Execute();
                
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                Thread.Sleep(5000);
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "ERRO:");
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, ex.ToString());
                Console.WriteLine($"Erro catastrófico :{ex.ToString()}");
            }

        }

        /// <summary>
        /// Alinha o servidor com o que está gravado no cadastro (MachineOnLine - fonte de
        /// verdade): declara tier/operações e aplica a configuração recebida. O cache local
        /// só entra quando o cadastro não responde.
        /// </summary>
        private static void BootstrapServerConfiguration()
        {
            // The cache is loaded first, so the declaration below reports the last known tier and
            // operations, and those stay in effect if the call fails.
            Selrivo.Core.Commom.Machines.ServerConfigurationStore.LoadFromDisk();

            try
            {
                var machineId = Selrivo.Core.Commom.Machines.MachineIdentifier.GetMachineId();
                var declaration = new MachineOnLine
                {
                    Identifier = machineId,
                    LastUpdate = DateTime.Now,
                    Tier = Selrivo.Core.Commom.Machines.ServerConfigurationStore.EffectiveTier,
                    Operations = Selrivo.Core.Commom.Machines.ServerConfigurationStore.EffectiveOperations
                };

                // Blocks on the async call; a null reply leaves the cached configuration unchanged
                // without logging, while an exception goes to the catch.
                var fromServer = SingletonPattern<WebApiConnection>.Instance
                    .OnLineUpdate(declaration).GetAwaiter().GetResult();
                if (fromServer != null)
                {
                    Selrivo.Core.Commom.Machines.ServerConfigurationStore.Apply(fromServer);
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated,
                        $"Configuracao do cadastro: tier {fromServer.Tier}, " +
                        $"{(fromServer.Enabled ? "habilitado" : "DESABILITADO")}, " +
                        $"operacoes: {string.Join(", ", fromServer.Operations ?? Array.Empty<string>())}");
                }
            }
            catch (Exception ex)
            {
                // Cadastro fora do ar: mantemos o que já estava em vigor.
                SelrivoDebugger.Instance.LogError("Nao foi possivel obter a configuracao no cadastro; usando a ultima conhecida", ex);
            }
        }

        /// <summary>
        /// Bloqueia até existir um token de SERVIDOR válido gravado para esta máquina.
        /// </summary>
        private static void WaitForServerToken()
        {
            // announced limits the waiting message to one log line however many polls pass, and
            // the exit message is logged only if a wait actually happened.
            var announced = false;
            while (true)
            {
                var stored = Selrivo.Core.Commom.Machines.ServerTokenStore.TryLoad();
                // Same three checks as the server token provider: a token is stored, its expiry is
                // strictly later than now, and it was issued for this machine.
                if (stored != null
                    && stored.ExpiresAtUtc > DateTime.UtcNow
                    && string.Equals(stored.MachineId, Selrivo.Core.Commom.Machines.MachineIdentifier.GetMachineId(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (announced) SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Login feito no aplicativo: saindo do modo deslogado.");
                    return;
                }
                if (!announced)
                {
                    announced = true;
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated,
                        "Modo deslogado: sem credencial de servidor nesta maquina. Nada sobe ate' alguem entrar no aplicativo LanlaRia." +
                        $" (token esperado em {Selrivo.Core.Commom.Machines.ServerTokenStore.FilePath})");
                }
                // Polls every 10 seconds with no timeout, so a machine where nobody ever logs in
                // stays here.
                Thread.Sleep(TimeSpan.FromSeconds(10));
            }
        }

        private static async Task StartSignalRServer(int port)
        {
            // Ports outside the TCP range are rejected before any host is built.
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "A porta local do SignalR deve estar entre 1 e 65535.");

            Console.WriteLine($"Iniciando SignalR local na porta {port}...");

            _signalRHost = Host.CreateDefaultBuilder()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Binds to localhost only, over plain HTTP.
                    webBuilder.UseUrls($"http://localhost:{port}");
                    webBuilder.ConfigureServices(services =>
                    {
                        services.AddSignalR();
                        services.AddCors(options =>
                        {
                            options.AddDefaultPolicy(builder =>
                            {
                                // Because credentials are allowed, ASP.NET Core CORS cannot use
                                // any-origin, so the predicate admits only loopback origins.
                                builder.SetIsOriginAllowed(IsLoopbackOrigin)
                                    .AllowAnyHeader()
                                    .AllowAnyMethod()
                                    .AllowCredentials();
                            });
                        });
                    });
                    webBuilder.Configure(app =>
                    {
                        // Runs before routing and CORS: a request carrying a non-loopback Origin
                        // header gets a bare 403, while requests with no Origin header pass
                        // through.
                        app.Use(async (context, next) =>
                        {
                            var origin = context.Request.Headers.Origin.ToString();
                            if (!string.IsNullOrEmpty(origin) && !IsLoopbackOrigin(origin))
                            {
                                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                                return;
                            }
                            await next();
                        });
                        app.UseRouting();
                        app.UseCors();

                        // Resolved inside Configure, where the service provider already exists,
                        // and shared with SignalRHub and the GUI status registry so code outside
                        // the hub can push to connected clients.
                        var hubContext = app.ApplicationServices
                            .GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<RenviTiaHub>>();

                        SignalRHub.Instance.SetHub(hubContext);
                        Core.Commom.InterCommunication.GuiStatusProviderRegistry.Register(
                            new RenviTiaHub.GuiStatusProvider(hubContext));

                        app.UseEndpoints(endpoints =>
                        {
                            // Clients connect at /lanlaria on the chosen port.
                            endpoints.MapHub<RenviTiaHub>("/lanlaria");
                        });
                    });
                })
                .Build();

            // StartAsync returns once the server is started, and the host keeps serving in the
            // background.
            await _signalRHost.StartAsync(_signalRCts.Token);
            Console.WriteLine("SignalR local iniciado.");
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
        }

        /// <summary>
        /// Quando a pasta de dados muda na configuração, pede o reinício do servidor.
        /// </summary>
        private static void WatchWorkDirectory(IConfiguration configuration, string loadedWorkDirectory)
        {
            // ChangeToken.OnChange gets a fresh reload token after each firing, so every reload
            // runs the callback, not only the first.
            ChangeToken.OnChange(
                () => configuration.GetReloadToken(),
                () =>
                {
                    var current = configuration["RenviTiaConfig:WorkDirectory"];
                    // A blank value or the same directory compared case-insensitively is ignored;
                    // for example, "c:\data" after "C:\Data" does nothing.
                    if (string.IsNullOrWhiteSpace(current)
                        || string.Equals(current, loadedWorkDirectory, StringComparison.OrdinalIgnoreCase))
                        return;

                    // ServerRestart.Request ignores every call after the first, so several reloads
                    // with a changed directory cause one restart.
                    ServerRestart.Request($"pasta de dados mudou de '{loadedWorkDirectory}' para '{current}'");
                });
        }
    }
}
