using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Lança (ou reaproveita) o executável destacado do desdobramento de combinações.
/// </summary>
public static class CoverProcessLauncher
{
    /// <summary>
    /// Matched as a prefix of the process name, so any process whose name starts with this counts
    /// as a running instance.
    /// </summary>
    public const string ProcessName = "CoverProcess";

    public static string ResolveExePath() => InstallLayout.CoverProcessPath;

    /// <summary>O executável está disponível para esta máquina? Sem ele, o desdobramento não existe aqui.</summary>
    public static bool IsAvailable() => File.Exists(ResolveExePath());

    /// <summary>Processo em execução que já executa este método e esta chave (para ter um só por chave).</summary>
    public static Process? FindRunning(string args)
    {
        return Process.GetProcesses()
            .Where(x => x.ProcessName.IndexOf(ProcessName, StringComparison.Ordinal) == 0)
            .FirstOrDefault(x =>
            {
                // Reading another process's command line can fail, for example on access or on
                // exit; such processes are treated as non-matching.
                try { return Commom.ProcessEx.GetCommandLine(x).TrimEnd().EndsWith(" " + args); }
                catch { return false; }
            });
    }

    /// <summary>
    /// Já existe um processo executando este método para esta chave? Se sim, retorna ele (sem lançar outro);
    /// se não, lança agora e retorna o processo. <paramref name="attached"/> indica que reutilizou um existente.
    /// <paramref name="privateTaskPath"/>: caminho repassado ao filho por variável de ambiente.
    /// </summary>
    public static Process? StartOrAttach(string methodName, string coverKey, out bool attached, string? privateTaskPath = null)
    {
        attached = false;
        // Method and key make up both the child's arguments and the identity used to find a
        // running one.
        string args = methodName + " " + coverKey;

        var existing = FindRunning(args);
        if(existing != null)
        {
            attached = true;
            return existing;
        }

        string exe = ResolveExePath();
        if(!File.Exists(exe))
        {
            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated,
                "CoverProcess nao encontrado em " + exe + ": esta maquina nao calcula desdobramento.");
            return null;
        }

        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        foreach(var item in ChildProcessSettings())
            psi.Environment[item.Key] = item.Value;
        if(!string.IsNullOrEmpty(privateTaskPath))
            psi.Environment["RENVITIA_COVER_TASK"] = privateTaskPath;
        // Process.Start can return null; callers get null both here and when the executable is
        // missing.
        return Process.Start(psi);
    }

    /// <summary>
    /// Configuração efetiva desta máquina para os processos filhos, em variáveis de ambiente.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> ChildProcessSettings()
    {
        LanlaRiaSettings? settings = SingletonPattern<LanlaRiaConfig>.Instance?.Settings;
        Dictionary<string, string> result = new Dictionary<string, string>();
        void Add(string key, string? value)
        {
            // Blank values are left out so the child falls back to its own defaults.
            if(!string.IsNullOrWhiteSpace(value)) result["RenviTiaConfig__" + key] = value!;
        }

        if(settings == null) return result;

        Add("DatabaseType", settings.DatabaseType.ToString());
        Add("ServerTier", settings.ServerTier.ToString());
        Add("MongoDb__ConnectionString", settings.MongoDb?.ConnectionString);
        Add("MongoDb__Database", settings.MongoDb?.Database);
        Add("WorkDirectory", settings.WorkDirectory);
        // `""` (não `Add`): o vazio também é repassado ao filho.
        result["RenviTiaConfig__RenviTiaServer"] = settings.RenviTiaServer ?? string.Empty;
        Add("RenviTiaWebApi__ApiAddress", settings.RenviTiaWebApi?.ApiAddress);

        var blob = settings.BlobStorage;
        if(blob != null)
        {
            Add("BlobStorage__Provider", blob.Provider.ToString());
            Add("BlobStorage__ConnectionString", blob.ConnectionString);
            Add("BlobStorage__Container", blob.Container);
            Add("BlobStorage__BetsContainer", blob.BetsContainer);
            Add("BlobStorage__Directory", blob.Directory);
        }

        return result;
    }
}
