namespace Selrivo.Core.Commom
{
    /// <summary>
    /// Pastas e executáveis da instalação. Raiz: LANLARIA_ROOT ou a pasta do executável. Não lê as
    /// configurações, pois é usada antes do Load.
    /// </summary>
    public static class InstallLayout
    {
        private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

        public static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("LANLARIA_ROOT");
                if (string.IsNullOrWhiteSpace(root))
                    root = AppContext.BaseDirectory;
                return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Pasta do appsettings.json compartilhado: LANLARIA_SETTINGS_DIR se existir, senão a raiz.
        /// </summary>
        public static string SharedSettingsDirectory
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("LANLARIA_SETTINGS_DIR");
                return !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? Path.GetFullPath(folder) : Root;
            }
        }

        public static string ServerPath => Path.Combine(Root, Exe("RenviTiaServer"));

        public static string CoverProcessPath => Path.Combine(Root, Exe("CoverProcess"));

        public static string UpdateDirectory => Path.Combine(Root, "update");

        /// <summary>UpdateClient é um .exe do .NET Framework em todo sistema; fora do Windows roda com o Mono.</summary>
        public static string UpdateClientPath => Path.Combine(UpdateDirectory, "UpdateClient.exe");

        public static string GuiRestartWatcherPath => Path.Combine(UpdateDirectory, Exe("GuiRestartWatcher"));
    }

    /// <summary>
    /// Arquivo JSON opcional da máquina, aplicado por cima do appsettings.json.
    /// </summary>
    public static class MachineSettings
    {
        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("LANLARIA_MACHINE_SETTINGS");
                return Path.GetFullPath(string.IsNullOrWhiteSpace(path)
                    ? Path.Combine(InstallLayout.SharedSettingsDirectory, "appsettings.Machine.json")
                    : path);
            }
        }
    }
}
