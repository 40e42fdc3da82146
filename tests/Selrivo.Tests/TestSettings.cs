/*
 * Builds configuration from the shared appsettings.json plus in-memory overrides, loads it into
 * the LanlaRiaConfig singleton and returns that singleton's settings.
 */
using Microsoft.Extensions.Configuration;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Selrivo.Tests;

/// <summary>
/// Carrega uma vez o appsettings.json que acompanha os programas (copiado para a saída dos testes).
/// </summary>
public static class TestSettings
{
    private static readonly object _lock = new();
    /// <summary>
    /// Overrides accumulate across calls, so an address set by one caller survives later loads that
    /// pass none.
    /// </summary>
    private static readonly Dictionary<string, string> _overrides = new();

    public static LanlaRiaSettings Load(IDictionary<string, string> overrides = null)
    {
        lock (_lock)
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(InstallLayout.SharedSettingsDirectory)
                .AddJsonFile("appsettings.json", optional: false);
            foreach (var pair in overrides ?? new Dictionary<string, string>())
                _overrides[pair.Key] = pair.Value;
            // Added after the JSON file, so the in-memory values take precedence for the same key.
            builder.AddInMemoryCollection(_overrides);
            SingletonPattern<LanlaRiaConfig>.Instance.Load(builder.Build());
            return SingletonPattern<LanlaRiaConfig>.Instance.Settings;
        }
    }
}
