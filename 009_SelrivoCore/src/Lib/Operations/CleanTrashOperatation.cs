/*
 * Background loop that runs database and bet-file-store maintenance until cancellation, checking
 * three local deadlines every three seconds. Every 25 minutes, on a machine that owns
 * "cleanTrash", it marks expired records, releases backups of removed bets, clears removed records
 * across all root collections, purges scheduled blob deletions and deletes recycle entries older
 * than 30 days. Every seven days, under the same ownership, it sweeps orphan blobs and deletes
 * bet-check documents whose version no longer matches the bet's current BetDate. Once a day, on
 * any machine, it pushes _collectionKeys to UpdateIndexes.
 */
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Commom;
using System;
using System.Collections.Generic;
using System.Linq;
using Selrivo.Core.Commom.Debugger;
using System.Threading;
using Selrivo.Lib.Utils;

namespace Selrivo.Core.Lib.Operations;

public class CleanTrashOperatation
{
    // Intervalo das varreduras caras (blobs órfãos e versões antigas de conferência).
    private static readonly TimeSpan SweepInterval = TimeSpan.FromDays(7);

    public CleanTrashOperatation()
    {
        // Registers BetDate as the index key for the bets collection; this map is what
        // UpdateIndexes receives on each daily pass.
        _collectionKeys["#lottolocos#lotteries#bets"] = new string[] { "BetDate" };
    }

    Dictionary<string, string[]> _collectionKeys = new Dictionary<string, string[]>();
    
    public void Execute(CancellationToken cancellationToken = default)
    {
        // All deadlines start at MinValue, so the first iteration runs every pass this machine is
        // allowed to run.
        DateTime expired = DateTime.MinValue;
        DateTime keyUpdated = DateTime.MinValue;
        DateTime blobSweep = DateTime.MinValue;

        while (!cancellationToken.IsCancellationRequested)
        {
            // Ownership is checked on every iteration, and the deadline is not advanced when it
            // fails, so a machine that gains the role runs the pass on its next poll.
            if(expired < DateTime.Now && Core.Commom.Machines.MachineRoles.Owns("cleanTrash"))
            {
                long count = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().MarkExpired(JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now));
                                
                if(count > 0)
                {
                    SelrivoDebugger.Instance.Log(102, $"Marcados {count} registros vencidos");
                }

                var released = Selrivo.Lib.Utils.BetFileStore.ReleaseRemovedBets().GetAwaiter().GetResult();
                if(released > 0)
                    SelrivoDebugger.Instance.Log(102, $"Liberados {released} backups de apostas apagadas");

                SelrivoDebugger.Instance.Log(102, $"Apagando removidos");
                var rootNames = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().ListRootCollectionNames().ToList();

                // The next run is 25 minutes from this point, not from the end of the pass.
                expired = DateTime.Now.AddMinutes(25.0);
                SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().ClearRemoveds(rootNames, "", true, false);

                int deleted = BetFileStore.PurgeScheduledDeletions(TimeSpan.FromHours(6)).GetAwaiter().GetResult();
                if(deleted > 0)
                    SelrivoDebugger.Instance.Log(102, $"Removidos {deleted} objetos do blob");

                int purgedRecycles = PurgeStaleRecycles();
                if(purgedRecycles > 0)
                    SelrivoDebugger.Instance.Log(102, $"Removidos {purgedRecycles} agendamentos de reciclagem vencidos");
            }

            if(blobSweep < DateTime.Now && Core.Commom.Machines.MachineRoles.Owns("cleanTrash"))
            {
                // Advanced before sweeping, so the next sweep comes seven days after this one
                // starts.
                blobSweep = DateTime.Now.Add(SweepInterval);

                int sweptOrphans = Selrivo.Lib.Utils.BetFileStore.SweepOrphanBlobs(TimeSpan.FromDays(1))
                    .GetAwaiter().GetResult();
                if(sweptOrphans > 0)
                    SelrivoDebugger.Instance.Log(102, $"Removidos {sweptOrphans} objetos orfaos do blob");

                int purged = PurgeStaleBetVersions();
                if(purged > 0)
                    SelrivoDebugger.Instance.Log(102, $"Marcadas {purged} versoes antigas de conferencia");
            }

            if(keyUpdated < DateTime.Now)
            {
                // Runs whatever the machine role, and blocks until the indexes are updated.
                SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().UpdateIndexes(_collectionKeys).Wait();
                keyUpdated = DateTime.Now.AddDays(1.0);
            }

            // Cancellation is noticed only between iterations, so a pass that has started always
            // finishes first.
            Thread.Sleep(3000);
        }
    }

    private const string VersionCollectionPrefix = "#lottolocos#lotteries#bets#version";

    // Apaga as verificações cuja versão da aposta já não é a corrente.
    static int PurgeStaleBetVersions()
    {
        var database = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        Dictionary<string, string?> currentByBet = new Dictionary<string, string?>();
        int deleted = 0;

        foreach(string collectionName in database.ListRootCollectionNames())
        {
            if(!collectionName.StartsWith(VersionCollectionPrefix, StringComparison.Ordinal)) continue;

            // Splitting on '#' drops the empty entries, e.g. "#lottolocos#lotteries#bets#version"
            // gives four parts; names with more than five parts are skipped.
            string[] parts = collectionName.Split('#', StringSplitOptions.RemoveEmptyEntries);
            if(parts.Length > 5) continue;

            // The cache is shared across collections, so each bet's BetDate is read at most once
            // per purge.
            deleted += PurgeStaleVersionCollection(database, parts, currentByBet);
        }

        return deleted;
    }

    static int PurgeStaleVersionCollection(IDatabase database, string[] parts, System.Collections.Generic.IDictionary<string, string?> currentByBet)
    {
        string collection = string.Join("/*/", parts);
        var snapshot = database.Collection(collection).GetSnapshotAsync().GetAwaiter().GetResult();
        if(snapshot == null) return 0;

        // This is the position of the segment whose id holds the bet version, index 3 in the
        // example above.
        int versionIndex = Array.IndexOf(parts, "version");
        int deleted = 0;

        foreach(var doc in snapshot.Documents)
        {
            string? id = doc.GetValue<string>("_id");
            if(string.IsNullOrEmpty(id)) continue;

            // _id carries one id per segment joined by '#', e.g. "u#l#b#v". Documents whose id
            // count differs from the part count are skipped.
            string[] ids = id.Split('#');
            if(ids.Length != parts.Length) continue;

            // Built from the first three segment pairs, e.g. "lottolocos/u/lotteries/l/bets/b".
            string betPath = $"{parts[0]}/{ids[0]}/{parts[1]}/{ids[1]}/{parts[2]}/{ids[2]}";
            // A null result is cached too, so a missing bet is not read again.
            if(!currentByBet.TryGetValue(betPath, out var current))
                currentByBet[betPath] = current = ReadBetDate(database, betPath);

            // Versions of a bet that has no readable BetDate are kept.
            if(string.IsNullOrEmpty(current)) continue;
            if(SameBetDate(current!, ids[versionIndex])) continue;

            // Rebuilds the full document path, e.g. "lottolocos/u/lotteries/l/bets/b/version/v".
            string path = string.Join("/", parts.Select((part, index) => $"{part}/{ids[index]}"));
            database.Document(path).DeleteAsync().GetAwaiter().GetResult();
            deleted++;
        }

        return deleted;
    }

    static string? ReadBetDate(IDatabase database, string betPath)
    {
        try
        {
            var snapshot = database.Document(betPath).GetSnapshotSpecificFieldsAsync(new string[] { "BetDate" })
                .GetAwaiter().GetResult();
            // A null snapshot or any exception yields null, which the caller treats as unknown.
            return snapshot?.GetValue<string>("BetDate");
        }
        catch { return null; }
    }

    static bool SameBetDate(string current, string fromPath)
    {
        // Falls back to a numeric comparison, so "1.5" and "1.50" count as the same date.
        if(string.Equals(current, fromPath, StringComparison.Ordinal)) return true;
        return double.TryParse(current, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double a)
            && double.TryParse(fromPath, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double b)
            && a == b;
    }

    static int PurgeStaleRecycles()
    {
        const int HorizonDays = 30;

        var database = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
        var collection = database.Collection("recycles");
        var snapshot = collection.GetSnapshotAsync().GetAwaiter().GetResult();
        if(snapshot == null) return 0;

        // The horizon is 30 days before now, in UTC; documents with createDate 0 or newer than the
        // horizon are kept.
        long horizon = JavascriptUtil.GetJavascriptTimeStamp(DateTime.UtcNow.AddDays(-HorizonDays));
        int deleted = 0;

        foreach(var doc in snapshot.Documents)
        {
            long createDate = doc.GetValue<long>("createDate");
            if(createDate == 0 || createDate > horizon) continue;

            // Each delete blocks before the next document is checked.
            database.Collection("recycles").Document(doc.Id).DeleteAsync().Wait();
            deleted++;
        }

        return deleted;
    }
}
