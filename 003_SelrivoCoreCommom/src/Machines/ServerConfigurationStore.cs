using System;
using System.IO;
using System.Linq;
using Selrivo.Core.Commom.Settings;
using Newtonsoft.Json;

namespace Selrivo.Core.Commom.Machines
{
    /// <summary>
    /// Configuração do servidor efetiva para a execução. Na falta dela, os valores vêm do
    /// app.config (<see cref="LanlaRiaSettings"/>).
    /// </summary>
    /// <remarks>
    ///   O <c>server-configuration.json</c> fica em <c>LanlaRiaSettings.WorkDirectory</c>
    ///   (ou na pasta da aplicação, se ele estiver vazio).<br/>
    ///   <see cref="Current"/> só é gravado em disco quando muda.<br/>
    /// </remarks>
    public static class ServerConfigurationStore
    {
        private static readonly object _lock = new object();
        private const string FileName = "server-configuration.json";

        /// <summary>
        /// Última configuração aplicada ou carregada do disco. Null até o primeiro
        /// <see cref="Apply"/> ou <see cref="LoadFromDisk"/>.
        /// </summary>
        public static ServerConfiguration Current { get; private set; }

        /// <summary>Operações ativas. Nunca null; fallback do app.config.</summary>
        public static string[] EffectiveOperations
        {
            get
            {
                var operations = Current?.Operations;
                if (operations != null && operations.Length > 0) return operations;
                // An empty operations array in Current counts as absent and falls back to
                // app.config.
                return SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance?.Settings?.Operations ?? Array.Empty<string>();
            }
        }

        /// <summary>Tier atual (<see cref="Current"/> ou, na falta dele, o app.config).</summary>
        public static ServerTiers EffectiveTier =>
            Current?.Tier ?? SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance?.Settings?.ServerTier ?? ServerTiers.Secondary;

        /// <summary>Teto do cache em bytes (<see cref="Current"/>, o app.config ou 0).</summary>
        public static long EffectiveCacheMaxBytes =>
            Current?.CacheMaxBytes ?? SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance?.Settings?.CacheMaxBytes ?? 0L;

        /// <summary>Tempo sem uso de um cache (padrão: 30 dias).</summary>
        public static TimeSpan EffectiveCacheUnusedFor =>
            TimeSpan.FromDays(Current?.CacheUnusedDays is > 0 ? Current.CacheUnusedDays!.Value : 30);

        /// <summary>
        /// Aplica a configuração e a persiste em disco se ela mudou.
        /// </summary>
        public static void Apply(ServerConfiguration configuration)
        {
            // A null configuration is ignored, so Current keeps its previous value and nothing is
            // written.
            if (configuration == null) return;

            lock (_lock)
            {
                // Only these fields decide whether to save. A configuration that differs in any
                // other field still replaces Current but does not rewrite the file.
                bool changed = Current == null
                    || Current.Tier != configuration.Tier
                    || Current.Enabled != configuration.Enabled
                    || Current.CacheMaxBytes != configuration.CacheMaxBytes
                    || Current.CacheUnusedDays != configuration.CacheUnusedDays
                    || !SameOperations(Current.Operations, configuration.Operations);

                // Current is replaced even when nothing changed, so readers always see the latest
                // instance.
                Current = configuration;
                if (changed) Save(configuration);
            }
        }

        /// <summary>Carrega do disco (se existir) a última configuração gravada.</summary>
        public static void LoadFromDisk()
        {
            try
            {
                var path = ResolvePath();
                if (path == null || !File.Exists(path)) return;
                // A file containing just "null" deserializes to null, which resets Current to
                // null. The Effective properties then fall back to app.config.
                var loaded = JsonConvert.DeserializeObject<ServerConfiguration>(File.ReadAllText(path));
                // Loading overwrites whatever Apply set earlier, with no change check.
                lock (_lock) { Current = loaded; }
            }
            catch
            {
                // arquivo inválido: Current fica como está
            }
        }

        private static void Save(ServerConfiguration configuration)
        {
            try
            {
                var path = ResolvePath();
                if (path == null) return;
                // The path always has a folder part because ResolvePath combines a folder with
                // FileName.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonConvert.SerializeObject(configuration, Formatting.Indented));
            }
            catch
            {
                // não consegue gravar: a configuração segue em memória (Current)
            }
        }

        // Mesma resolução de WorkDirectory usada pelo log (SelrivoDebugger).
        private static string? ResolvePath()
        {
            var settings = SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance?.Settings;
            if (settings == null) return null;
            // Environment variables are expanded and a relative WorkDirectory resolves against
            // AppContext.BaseDirectory. This must stay identical to the log path resolution so
            // both files land in the same folder.
            return Path.Combine(
                string.IsNullOrWhiteSpace(settings.WorkDirectory)
                    ? SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance.ApplicationFolder
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(settings.WorkDirectory), AppContext.BaseDirectory),
                FileName);
        }

        private static bool SameOperations(string[]? a, string[]? b)
        {
            a ??= Array.Empty<string>();
            b ??= Array.Empty<string>();
            // Order and case are ignored. Except runs both ways, so duplicates cannot hide a
            // difference: {"a","a"} against {"a","b"} counts as changed.
            return a.Length == b.Length && !a.Except(b, StringComparer.OrdinalIgnoreCase).Any() && !b.Except(a, StringComparer.OrdinalIgnoreCase).Any();
        }
    }
}
