/*
 * Holds process-wide role state in statics: a primary-server flag and the operation names this
 * device owns, which Owns matches case-insensitively.
 */
namespace Selrivo.Core.Commom.Machines;

public static class MachineRoles
{
    public static bool IsPrimaryServer { get; set; } = false;

    public static string[] OwnedOperations
    {
        get => _owned;
        // Null is stored as an empty array, so Owns never loops over null.
        set => _owned = value ?? System.Array.Empty<string>();
    }

    /// <summary>True if this device owns the given health check operation name.</summary>
    public static bool Owns(string operation)
    {
        foreach (var s in _owned)
            if (string.Equals(s, operation, System.StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static string[] _owned = System.Array.Empty<string>();

}
