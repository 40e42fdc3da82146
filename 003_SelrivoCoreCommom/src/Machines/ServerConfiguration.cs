/*
 * Settings record for one server entry: key, nickname, tier, enabled flag, operations, optional
 * rate and cache limits, role fields, owner, restart flag and scope. The array members start empty
 * and Scope starts as All, so a new instance has no null arrays until a caller assigns one.
 */
using System;

namespace Selrivo.Core.Commom.Machines;

public class ServerConfiguration
{
    public string ServerKey { get; set; }
    public string Nickname { get; set; }

    public ServerTiers Tier { get; set; }

    public bool Enabled { get; set; }

    public string[] Operations { get; set; } = Array.Empty<string>();

    public double? MaxRequestsPerSecond { get; set; }

    public long? CacheMaxBytes { get; set; }

    public int? CacheUnusedDays { get; set; }

    public bool IsPrimaryServer { get; set; }

    public string[] OwnedOperations { get; set; } = Array.Empty<string>();

    public string OwnerUserId { get; set; }

    public bool RestartRequested { get; set; }

    public ServerScope Scope { get; set; } = ServerScope.All;
}
