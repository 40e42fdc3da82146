using Microsoft.Win32;

namespace Selrivo.Core.Commom.RegistryData
{
    /// <summary>
    /// Chave do usuário no registro do Windows (HKCU\Software\LanlaRia). Fora do Windows é nula.
    /// </summary>
    public class AppRegistry
    {
        public static AppRegistry Instance { get; } = new AppRegistry();

        public RegistryKey UserKey => OperatingSystem.IsWindows() ? Registry.CurrentUser.CreateSubKey(@"Software\LanlaRia") : null;
    }
}
