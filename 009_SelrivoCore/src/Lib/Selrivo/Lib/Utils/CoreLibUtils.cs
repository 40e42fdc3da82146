namespace Selrivo.Core.Lib.Utils
{
    /// <summary>
    /// Só faz existir o namespace Selrivo.Core.Lib.Utils, que o Solver do CoverProcess importa sem usar nenhum tipo dele.
    /// </summary>
    public static class CoreLibUtils
    {
    }
}
