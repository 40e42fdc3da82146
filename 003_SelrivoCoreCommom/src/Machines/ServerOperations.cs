using System;
using System.Collections.Generic;

namespace Selrivo.Core.Commom.Machines
{
    /// <summary>
    /// Operações atribuíveis a um servidor (<c>LanlaRiaSettings.Operations</c>) e o método de
    /// combinação que cada uma habilita.
    /// </summary>
    public static class ServerOperations
    {
        public const string Resultados = "resultados";
        /// <summary>
        /// Spelling matters, since it is compared with the operation strings from settings.
        /// </summary>
        public const string CleanTrash = "cleanTrash";
        public const string SignalR = "signalr";

        /// <summary>Métodos de combinação habilitados pelas operações (chave <see cref="CoverMethodByOperation"/>).</summary>
        public static HashSet<string> EnabledCoverMethods(IEnumerable<string>? operations)
        {
            // Lookup is case-insensitive. Unknown operations are skipped, and null gives an empty
            // set.
            var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var op in operations ?? Array.Empty<string>())
                if (CoverMethodByOperation.TryGetValue(op, out var method)) enabled.Add(method);
            return enabled;
        }

        /// <summary>Operações padrão do tier terciário: online, clientes, estatísticas e todos os
        /// métodos de combinação.</summary>
        public static readonly string[] TertiaryDefaults =
            { "online", "clientes", "estatisticas", "greedy", "linear", "simulated", "renvitia", "splotoinv", "import" };

        // Operação ↔ método de combinação correspondente.
        public static readonly IReadOnlyDictionary<string, string> CoverMethodByOperation =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["greedy"]    = "GreeAlg",
                ["linear"]    = "MetLin",
                ["simulated"] = "SimAnn",
                ["renvitia"]    = "MetRenvitia",
                ["splotoinv"] = "MetInvRenvitia",
                ["import"]    = "ImpCust",
            };

        /// <summary>
        /// Keeping these as constants ties the lists to the exact spellings matched
        /// case-insensitively elsewhere in this class.
        /// </summary>
        public static readonly string[] SingleOwner = { Resultados, CleanTrash };

        public static readonly string[] PrimaryOnly = { SignalR };
    }
}
