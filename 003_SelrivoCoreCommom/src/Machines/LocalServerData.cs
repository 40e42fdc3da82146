/*
 * Builds a snapshot of this machine: an identifier, whether it has the server role, and the
 * session ids reported by the GUI status provider. GetMachineId picks the id in a fixed order. A
 * non-blank RenviTiaServer setting wins. Next comes the tertiary-tier id built from the hardware
 * id, then a per-OS id: the Windows registry MachineGuid, the Linux /etc/machine-id, or on macOS a
 * network card address. Otherwise it returns "Unknown". The Windows and Linux readers fall back to
 * the network card address when their source is missing, and that in turn falls back to "Unknown".
 * GetLocalServerData wraps the synchronous build in an already completed task.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Selrivo.Core.Commom.InterCommunication;
using Microsoft.Win32;

namespace Selrivo.Core.Commom.Machines;

public class LocalServerData
{
    public string MachineId { get; set; }

    public string PublicIp { get; set; }

    public string[] ClientIds { get; set; }

    public bool IsRenviTiaServer { get; set; }

    public string UserEmail { get; set; }
    public string UserId { get; set; }
    public string ConnectionId { get; set; }
}

public class LocalServerStatus {
    public bool HasService { get; set; }
    public bool HasGui { get; set; }
}
public class MachineIdentifier
{
    public static Task<LocalServerData> GetLocalServerData()
    {
        return Task.FromResult(BuildLocalServerData());
    }

    private static LocalServerData BuildLocalServerData()
    {
        // A null id becomes empty so the Contains checks below cannot throw; this lowercased copy
        // is used only for the role test.
        var machineId = GetMachineId()?.ToLowerInvariant() ?? string.Empty;
        // The role is found by substring on the lowercase id, so a configured id such as
        // "RenviTia-1" counts.
        var isRenviTiaServer = machineId.Contains("renvitia") || machineId.Contains("servermain");
        var gui = GuiStatusProviderRegistry.Provider;
        // With no provider, or a provider whose Sessions is null, ClientIds is an empty array
        // rather than null; otherwise the sessions are copied into a new array.
        string[] clientIds = gui?.Sessions is { } sessions ? System.Linq.Enumerable.ToArray(sessions) : Array.Empty<string>();

        return new LocalServerData
        {
            MachineId = GetMachineId(),
            PublicIp = null,
            ClientIds = clientIds,
            IsRenviTiaServer = isRenviTiaServer
        };
    }

    public static string GetMachineId()
    {
        // The null-conditional chain lets a missing config or settings object fall through to the
        // tier and OS checks instead of throwing.
        var renviTiaMachineId = SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance?.Settings?.RenviTiaServer;
        if (!string.IsNullOrWhiteSpace(renviTiaMachineId)) return renviTiaMachineId;

        // Tier is checked only when no RenviTiaServer id is set, so a configured id overrides the
        // tertiary id.
        if (SingletonPattern<Selrivo.Core.Commom.Settings.LanlaRiaConfig>.Instance?.Settings?.ServerTier == ServerTiers.Tertiary)
            return TertiaryMachineId();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return GetWindowsMachineId();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return GetLinuxMachineId();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return GetMacAddress();

        return "Unknown";
    }

    /// <summary>
    /// Example: hardware id "AB12" gives "renvitia-t3-ab12", so it always counts as a server.
    /// </summary>
    public static string TertiaryMachineId() => "renvitia-t3-" + HardwareId().ToLowerInvariant();

    /// <summary>
    /// Same OS chain as GetMachineId but without the config checks; its lowercase "unknown" would
    /// give "renvitia-t3-unknown".
    /// </summary>
    private static string HardwareId()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return GetWindowsMachineId();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return GetLinuxMachineId();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return GetMacAddress();
        return "unknown";
    }

    private static string GetWindowsMachineId()
    {
        try
        {
            // GetValue returns null when the key or value is absent; a null, blank or throwing
            // lookup all end in the network card address.
            var value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null)?.ToString();

            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return GetMacAddress();
        }
        catch
        {
            return GetMacAddress();
        }
    }

    private static string GetLinuxMachineId()
    {
        // Linux systems store a machine-unique ID in /etc/machine-id
        var path = "/etc/machine-id";

        if (!System.IO.File.Exists(path))
            return GetMacAddress();

        // Trim strips the trailing newline the file usually ends with; read errors here are not
        // caught.
        return System.IO.File.ReadAllText(path).Trim();
    }

    private static string GetMacAddress()
    {
        // Takes the first interface, in the order the OS lists them, that is up and not loopback,
        // so the result depends on which adapters are active at the time of the call.
        var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(nic =>
                nic.OperationalStatus == OperationalStatus.Up &&
                nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        // PhysicalAddress.ToString gives uppercase hex with no separators, e.g. "001A2B3C4D5E";
        // with no matching interface the result is "Unknown".
        return nic?.GetPhysicalAddress().ToString() ?? "Unknown";
    }
}
