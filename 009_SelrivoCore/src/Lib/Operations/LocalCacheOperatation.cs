/*
 * Applies the expiry policy for the local bet-file cache. It refreshes the storage probe, runs the
 * first expiry two minutes later and then every six hours, and polls every ten seconds until
 * cancellation. Each pass reads the limits again from ServerConfigurationStore, expires files,
 * logs the count and refreshes the probe; a failure is logged and the loop goes on.
 */
using System;
using System.Threading;
using Selrivo.Lib.Utils;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Database;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Aplica a política de vida dos arquivos do cache local (<see cref="BetFileStore"/>): os arquivos sem uso
/// e a sobra acima do teto configurado são expirados periodicamente.
/// </summary>
public class LocalCacheOperatation
{
    private static readonly TimeSpan ExpireEvery = TimeSpan.FromHours(6);

    public void Execute(CancellationToken cancellationToken = default)
    {
        // This wait sits outside any try, so a cancellation here ends Execute before the loop
        // starts.
        LocalStorageProbe.RefreshAsync().Wait(cancellationToken);
        DateTime nextExpire = DateTime.Now.AddMinutes(2.0);

        while(cancellationToken.IsCancellationRequested == false)
        {
            if(nextExpire < DateTime.Now)
            {
                nextExpire = DateTime.Now.Add(ExpireEvery);

                try
                {
                    long maxBytes = ServerConfigurationStore.EffectiveCacheMaxBytes;
                    TimeSpan unusedFor = ServerConfigurationStore.EffectiveCacheUnusedFor;
                    int expired = BetFileStore.ExpireLocalCache(unusedFor, maxBytes).GetAwaiter().GetResult();
                    // A maxBytes of 0 or less is logged as having no cap.
                    if(expired > 0)
                        SelrivoDebugger.Instance.Log(102,
                            $"Expirados {expired} arquivos do cache local (sem uso ha' {unusedFor.TotalDays:0} dias"
                            + (maxBytes > 0 ? $", teto {maxBytes / 1024L / 1024} MB)" : ", sem teto)"));

                    LocalStorageProbe.RefreshAsync().Wait(cancellationToken);
                }
                catch(Exception errExpire)
                {
                    SelrivoDebugger.Instance.LogError("Falha expirando o cache local", errExpire);
                }
            }

            Thread.Sleep(10000);
        }
    }
}
