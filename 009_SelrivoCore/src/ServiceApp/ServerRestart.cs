using Selrivo.Core.Commom.Debugger;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Selrivo.Core.ServiceApp
{
    /// <summary>
    /// Reinício do servidor RenviTia (ex.: workDirectory mudou no cadastro).
    /// </summary>
    public static class ServerRestart
    {
        /// <summary>Variável de ambiente ligada quando há supervisor encarregado de religar o processo.</summary>
        public const string SupervisedVariable = "RENVITIA_SUPERVISED";

        /// <summary>Código de saída que o supervisor entende como "reinicie-se".</summary>
        public const int ExitCode = 3;

        /// <summary>
        /// 0 until the first Request, then set to 1 and never reset, so a restart runs at most once
        /// per process.
        /// </summary>
        static int _requested;

        public static bool IsSupervised =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(SupervisedVariable));

        public static void Request(string reason)
        {
            // Only the first caller gets through. Later calls return at once, even with a
            // different reason.
            if (Interlocked.Exchange(ref _requested, 1) == 1)
                return;

            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Reinicio pedido ({reason}): encerrando para subir com o cadastro atual.");

            // Runs on its own thread so the caller returns immediately. IsBackground keeps this
            // thread from holding the process open.
            new Thread(() => Perform(reason)) { IsBackground = true, Name = "server-restart" }.Start();
        }

        static void Perform(string reason)
        {
            Thread.Sleep(2000); // devolve as respostas pendentes antes de cair

            // Sem supervisor, o próprio processo se relança com os mesmos argumentos.
            if (!IsSupervised)
            {
                try
                {
                    var executable = Environment.ProcessPath;
                    // Only arguments containing a space are quoted. For example, --dir and C:\My
                    // Data become --dir "C:\My Data".
                    var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(Quote));
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Sem supervisor: relancando {executable} {args}");
                    // The new process is started before this one exits. If the launch fails, the
                    // process exits anyway.
                    Process.Start(new ProcessStartInfo(executable, args)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Environment.CurrentDirectory
                    });
                }
                catch (Exception ex)
                {
                    SelrivoDebugger.Instance.LogError("Nao conseguiu relancar o servidor; saindo mesmo assim.", ex);
                }
            }
            else
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Supervisionado por {Environment.GetEnvironmentVariable(SupervisedVariable)}: ele sobe de novo.");
            }

            // Both paths end with code 3, which a supervisor reads as a restart request.
            Environment.Exit(ExitCode);
        }

        static string Quote(string arg)
        {
            if (!arg.Contains(' '))
                return arg;
            return "\"" + arg + "\"";
        }
    }
}
