/*
 * Console entry point that runs one cover-generation job. It first loads layered configuration
 * into a shared singleton and, when the NoSQL backend is the web API, installs a callback that
 * supplies a server token. It then maps the first argument to a cover machine, hands it to a
 * Solver together with the second argument and a task endpoint path derived from the machine, and
 * blocks until solving ends. Bad arguments, an unknown method or a failed solve all end with exit
 * code -1.
 */
using CoverProcess;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Lib.Cover;
using Microsoft.Extensions.Configuration;

namespace Selrivo.Core.CoverProcess
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Abriu  o CoverProcess !!!");

            ///##########################################################################
            ///
            ///Carrega o arquivos de configurações
            ///
            ///##########################################################################
            string? basePath = InstallLayout.SharedSettingsDirectory;
            // Sources added later override earlier ones, so environment variables win over the
            // machine file, which wins over the custom file and then the base file; only
            // appsettings.json is required, and it is reloaded on change.
            IConfigurationRoot configuration = new ConfigurationBuilder()
               .SetBasePath(basePath)
               .AddJsonFile("appsettings.json", false, true)
               .AddJsonFile("appsettings.Custom.json", true)
               .AddJsonFile(MachineSettings.FilePath, true)
               .AddEnvironmentVariables()
               .Build();

            SingletonPattern<LanlaRiaConfig>.Instance.Load(configuration);

            if (SelrivoEnvironment.GetCurrentNoSqlDatabase() == SelrivoEnvironment.NoSqlDatabaseType.WebApi)
            {
                ///##########################################################################
                /// Liga a web API usando o token de SERVIDOR (gravado pelo LanlaRiaUI, que
                /// detém o autoritativo). O token de usuario serve para endpoints owner-scoped
                /// (cover/data) mas nao alcanca os de nivel de loteria etc., entao o CoverProcess
                /// usa o token de servidor (Bearer) no lugar.
                ///##########################################################################
                SingletonPattern<WebApiConnection>.Instance.ServerTokenProvider = () =>
                {
                    // The lambda reloads the store on every call, so a token rewritten on disk is
                    // picked up without restarting this process.
                    ServerTokenStore.Stored? stored = ServerTokenStore.TryLoad();
                    // Returning null stands for "no usable token" in three cases: nothing stored,
                    // the expiry already passed (an expiry exactly equal to now counts as
                    // expired), or the token was saved for a different machine id, compared
                    // case-insensitively.
                    if (stored == null
                        || stored.ExpiresAtUtc <= DateTime.UtcNow
                        || !string.Equals(stored.MachineId, MachineIdentifier.GetMachineId(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The reason follows the same order as the checks, so a token that is both
                        // expired and from another machine is reported as expired.
                        string why = stored == null
                            ? $"arquivo ausente ou ilegivel ({ServerTokenStore.FilePath})"
                            : stored.ExpiresAtUtc <= DateTime.UtcNow
                                ? "token expirado"
                                : $"token de outra maquina ({stored.MachineId} != {MachineIdentifier.GetMachineId()})";
                        Console.Error.WriteLine($"CoverProcess sem token de servidor valido: {why}");
                        SelrivoDebugger.Instance.LogError($"CoverProcess sem token de servidor valido: {why}");
                        return null;
                    }
                    return stored.Token;
                };
            }


            // Logs the argument count; with fewer than two arguments the process ends here with
            // exit code -1.
            switch (args.Length)
            {
                case 0:
                    SelrivoDebugger.Instance.Log(1000, "Entrou em CoverProcesses sem algumentos");
                    Environment.ExitCode = -1;
                    return;
                case 1:
                    SelrivoDebugger.Instance.Log(1000, $"Entrou em CoverProcesses {args[0]} faltando um argumento");
                    Environment.ExitCode = -1;
                    return;
                // More than two arguments match no case and fall through, so the run continues and
                // any extra arguments are ignored.
                case 2:
                    SelrivoDebugger.Instance.Log(1000, $"Entrou em CoverProcesses {args[0]} {args[1]}");
                    break;
            }

            // Every case below either assigns a machine or returns, so method is non-null once the
            // switch ends.
            INewCoverMachine method = null;
            switch (args[0])
            {
                case "GreeAlg":
                    method = new GodNumber.CPlusPlus.NewGreedyAlgorithm();
                    break;
                case "SimAnn":
                    method = new GodNumber.CPlusPlus.NewSimulatedAnnealing();
                    break;
                case "MetLin":
                    method = new GodNumber.CPlusPlus.LinearMethod();
                    break;

                case "MetRenvitia":
                    method = new GodNumber.CPlusPlus.RenvitiaMethod();
                    break;

                case "MetInvRenvitia":
                    method = new GodNumber.CPlusPlus.RenvitiaMethodInverse();
                    break;

                case "ImpCust":
                    method = new GodNumber.CPlusPlus.ImporterCustomerMethod();
                    break;

                default:
                    Console.Error.WriteLine($"CoverProcess: metodo desconhecido {args[0]}");
                    Environment.ExitCode = -1;
                    return;
            }

            Solver solver = new Solver();
            solver.Method = method;

            // The path uses the machine's own MethodName, not the argument text, so the endpoint
            // follows whatever name the chosen machine reports.
            string taskEndpointPath = $"methods/{method.MethodName}/processing-tasks";

            // Roda privada: RENVITIA_COVER_TASK aponta direto para o JSON da tarefa.
            string? explicitTaskPath = Environment.GetEnvironmentVariable("RENVITIA_COVER_TASK");
            // The variable is only logged here; Solve receives it as-is in every run, and as null
            // when it is unset.
            if (!string.IsNullOrEmpty(explicitTaskPath))
            {
                SelrivoDebugger.Instance.Log(1000, $"Roda privada: tarefa em {explicitTaskPath}");
            }

            // A falha volta no stderr, no log e no exit code.
            try
            {
                // Wait blocks the synchronous Main until the task finishes, and any failure inside
                // arrives as an exception caught below.
                solver.Solve(args[1], taskEndpointPath, explicitTaskPath).Wait();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"CoverProcess falhou: {ex}");
                // The log line keeps both arguments and the exception, so the failing method and
                // input can be told apart.
                SelrivoDebugger.Instance.LogError($"CoverProcess {args[0]} {args[1]} falhou", ex);
                Environment.ExitCode = -1;
            }
        }
    }
}
