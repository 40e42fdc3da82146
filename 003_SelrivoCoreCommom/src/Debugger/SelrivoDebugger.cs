/*
 * Writes debug messages, selected by numeric code, to the console and to a daily log file. Log
 * refreshes its code lists from the debug settings at most once a minute. It then writes a message
 * if its code is always on, or if the code has a filter entry whose terms match the caller's
 * strings. Every output line goes through WriteLine, which prints to the console and appends to
 * the current day's file. When the date changes, the file path, size counter and full flag are
 * recalculated and old logs are pruned. Writing stops for the day once the size cap is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.Commom.Debugger
{
    /// <summary>
    /// Log de depuração por código: códigos sempre ligados ou ligados por filtro, lidos de
    /// <c>LanlaRiaSettings.DebugSettings</c> (relidos a cada minuto). Escreve no console e em
    /// <c>{WorkDirectory}\logs\{servidor}-{data}.log</c>, com teto diário e retenção de 7 dias.
    /// </summary>
    public class SelrivoDebugger
    {
        private static readonly SelrivoDebugger mobjInstance = new SelrivoDebugger();

        /// <summary>
        /// Cap for one day's file; the counter compared against it is the sum of the string lengths
        /// written.
        /// </summary>
        private const long MaxLogFileBytes = 200L * 1024 * 1024;
        private const int LogRetentionDays = 7;

        private string _logFilePath;
        private bool _logFileFailureReported;
        private long _logFileBytes;
        private bool _logFileFull;
        private DateTime _logFileDay = DateTime.MinValue;

        private readonly object _logFileLock = new object();
        /// <summary>
        /// Codes in this list are written with no filtering. The field is replaced as a whole,
        /// never modified in place, because other threads may be reading it.
        /// </summary>
        private List<int> _allwaysOnCodes = new List<int>();
        private List<FilterConditions> _filteredOnCodes = new List<FilterConditions>();
        /// <summary>
        /// While this time is still in the future, Log skips re-reading the settings.
        /// </summary>
        private DateTime nextReconfig = DateTime.MinValue;

        public static SelrivoDebugger Instance => mobjInstance;

        public void WriteLog(string sMessage)
        {
        }

        public void Log(string message) => Log(ErrorCode.NotTreated, message);

        /// <summary>
        /// filtersContains and filtersNotContains are the caller's text, which is matched against
        /// the terms configured for the code.
        /// </summary>
        public void Log(int cod, string message, string filtersContains = null, string filtersNotContains = null)
        {
            // If no settings are loaded, nothing is written at all, not even always-on codes.
            if (SingletonPattern<LanlaRiaConfig>.Instance.Settings == null)
                return;

            // nextReconfig moves forward only when debug settings exist. While they are missing,
            // only code 1 is always on, and the settings are checked again on every call.
            if (nextReconfig < DateTime.Now)
            {
                try
                {
                    var debugSettings = SingletonPattern<LanlaRiaConfig>.Instance.Settings.DebugSettings;
                    if (debugSettings != null)
                    {
                        Instance.SetAllwaysOnCodes(debugSettings.DebugAllwaysOnCodes);
                        Instance.SetFilteredOnCodes(debugSettings.DebugFilteredOnCodes);
                        nextReconfig = DateTime.Now.AddMinutes(1);
                    }
                    else
                    {
                        // Uma lista nova, não a compartilhada limpa e refeita: outras threads podem estar lendo-a.
                        _allwaysOnCodes = new List<int> { 1 };
                    }
                }
                catch (Exception ex)
                {
                    WriteLine("Erro para abertura do arquivo de configuração de debug XX");
                    WriteLine(ex.Message);
                }
            }

            // Always-on codes return here, so their filter entries are never consulted.
            if (_allwaysOnCodes.Contains(cod))
            {
                WriteLine($" Code:{cod} " + message);
                return;
            }

            // A code that is neither always on nor listed among the filtered codes is dropped
            // silently.
            var filter = _filteredOnCodes.FirstOrDefault(x => x.Code == cod);
            if (filter == null)
                return;

            var notContainsTerms = new List<string>();
            var containsTerms = new List<string>();

            string filterContains = "";
            // A side counts only when both the caller's text and the configured term list are
            // present. Otherwise that side stays "" and passes automatically.
            if (filtersContains != null && filter.FiltersContains != null && filter.FiltersContains.Any())
            {
                filterContains = filtersContains;
                containsTerms = filter.FiltersContains.ToList();
            }

            string filterNotContains = "";
            if (filtersNotContains != null && filter.FiltersNotContains != null && filter.FiltersNotContains.Any())
            {
                filterNotContains = filtersNotContains;
                notContainsTerms = filter.FiltersNotContains.ToList();
            }

            // Worked example: a caller text of "Lote ABC" with contains term "abc" passes, because
            // the comparison ignores case. If the caller passes neither string, the message is
            // written whenever the code has a filter entry.
            if (!string.IsNullOrEmpty(filtersContains) || !string.IsNullOrEmpty(filtersNotContains))
            {
                bool containsOk = filterContains == ""
                    || containsTerms.Any(x => filterContains.ToLower().Contains(x.ToLower()));
                bool notContainsOk = filterNotContains == ""
                    || !notContainsTerms.Any(x => filterNotContains.ToLower().Contains(x.ToLower()));

                if (containsOk && notContainsOk)
                    WriteLine($" Code:{cod} " + message);
            }
            else
            {
                WriteLine($" Code:{cod} " + message);
            }
        }

        private void WriteLine(string text)
        {
            // Each message prints two console lines: the process name, then a timestamp with the
            // text.
            Console.WriteLine(AppDomain.CurrentDomain.FriendlyName);
            Console.WriteLine(DateTime.Now.ToString() + "  " + text);
            AppendToFile(text);
        }

        private void AppendToFile(string text)
        {
            try
            {
                var path = ResolveLogPath();
                if (path == null)
                    return;

                // The lock serialises the size check, the append and the counter update, so two
                // threads cannot both pass the cap check.
                lock (_logFileLock)
                {
                    if (_logFileFull)
                        return;

                    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}";
                    // After the cap is crossed, one notice line is written instead of the message.
                    // Later calls return early until ResolveLogPath opens the next day's file,
                    // which resets the flag.
                    if (_logFileBytes + line.Length > MaxLogFileBytes)
                    {
                        // passou do teto do dia: grava só o aviso e suspende até o próximo arquivo
                        _logFileFull = true;
                        line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [LOG] Limite diario de {MaxLogFileBytes / (1024 * 1024)} MB atingido: gravacao suspensa ate' amanha.{Environment.NewLine}";
                    }

                    File.AppendAllText(path, line);
                    _logFileBytes += line.Length;
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is reported on the console; later write failures are
                // silent.
                if (!_logFileFailureReported)
                {
                    _logFileFailureReported = true;
                    Console.WriteLine("[LOG] Nao foi possivel gravar o arquivo de log: " + ex.Message);
                }
            }
        }

        private string ResolveLogPath()
        {
            // The path is cached for the current day, so on most calls no settings lookup or
            // folder creation happens.
            if (_logFilePath != null && _logFileDay == DateTime.Today)
                return _logFilePath;

            var settings = SingletonPattern<LanlaRiaConfig>.Instance.Settings;
            if (settings == null)
                return null;

            // An empty WorkDirectory falls back to the application folder. Otherwise environment
            // variables are expanded, and a relative path is resolved against the base directory.
            var logFolder = Path.Combine(
                string.IsNullOrWhiteSpace(settings.WorkDirectory)
                    ? SingletonPattern<LanlaRiaConfig>.Instance.ApplicationFolder
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.WorkDirectory), AppContext.BaseDirectory),
                "logs");
            Directory.CreateDirectory(logFolder);

            var serverName = string.IsNullOrWhiteSpace(settings.RenviTiaServer) ? "server" : settings.RenviTiaServer;
            var path = Path.Combine(logFolder, $"{serverName}-{DateTime.Today:yyyy-MM-dd}.log");

            // If the process restarts mid-day, the counter resumes from the existing file's size.
            // A file already at 200 MB starts out full.
            _logFileBytes = File.Exists(path) ? new FileInfo(path).Length : 0L;
            _logFileFull = _logFileBytes >= MaxLogFileBytes;
            _logFilePath = path;
            _logFileDay = DateTime.Today;

            // Pruning runs only when a new day's path is resolved, not on every write.
            DeleteOldLogs(logFolder);
            Console.WriteLine("[LOG] Gravando em " + _logFilePath);
            return _logFilePath;
        }

        private static void DeleteOldLogs(string folder)
        {
            // Every *.log file in the folder whose last write is older than 7 days is deleted,
            // whichever server name it carries.
            var limit = DateTime.Now.AddDays(-LogRetentionDays);
            foreach (var file in Directory.EnumerateFiles(folder, "*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < limit)
                        File.Delete(file);
                }
                catch
                {
                    // arquivo em uso: fica para a próxima
                }
            }
        }

        public void LogError(string message)
        {
            WriteLine(" [ERRO] " + message);
        }

        public void LogError(string context, Exception error)
        {
            LogError($"{context}: {error}");
        }

        /// <summary>
        /// The caller's list becomes the live list itself, so later changes the caller makes to it
        /// take effect in Log.
        /// </summary>
        public void SetAllwaysOnCodes(List<int> debugCodes)
        {
            _allwaysOnCodes = debugCodes;
        }

        public void SetFilteredOnCodes(List<FilterConditions> debugCodes)
        {
            _filteredOnCodes = debugCodes;
        }
    }
}
