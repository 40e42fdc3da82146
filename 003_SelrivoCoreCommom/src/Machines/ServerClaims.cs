using Selrivo.Core.Commom.Settings;

namespace Selrivo.Core.Commom.Machines
{
    // Nomes das claims do token do servidor.
    public static class ServerClaims
    {
        public const string MachineId = "MachineId";
        /// <summary>
        /// These strings must match the claim names the token issuer uses.
        /// </summary>
        public const string Scope = "ServerScope";
    }

    /// <summary>
    /// Owner is 0, so it is the default value of an unset scope.
    /// </summary>
    public enum ServerScope
    {
        Owner = 0,

        All = 1,
    }
}
