using Microsoft.Win32;

namespace Selrivo.Core.Commom.RegistryData
{
    /// <summary>
    /// Chave do usuário no registro do Windows (HKCU\Software\LanlaRia). Fora do Windows é nula.
    /// </summary>
    public class AppRegistry2
    {
        public static AppRegistry2 Instance { get; } = new AppRegistry2();

        public RegistryKey UserKey => OperatingSystem.IsWindows() ? Registry.CurrentUser.CreateSubKey(@"Software\LanlaRia") : null;
    }
}
