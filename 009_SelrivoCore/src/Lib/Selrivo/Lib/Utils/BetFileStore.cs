/*
 * Keeps bet .dat files in a local cache under the work directory and in a compressed blob copy at
 * the same relative path. ResolveBetFile serves a file from the cache or downloads and
 * decompresses the blob; UploadBetFile stores a compressed copy stamped with createDate;
 * GetPrepareFileStream zips a text listing of a resolved file. Blob cleanup runs in two stages:
 * ReleaseRemovedBets queues blobs of removed bets, and PurgeScheduledDeletions deletes them later.
 * SweepOrphanBlobs also removes old blobs, and both deleting methods first ask IsLiveBet whether
 * the bet still exists.
 */
using System.IO.Compression;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Database;
using Selrivo.Core.Database.BlobStorage;
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Lib.Utils
{
    /// <summary>
    /// Cache local (WorkDirectory/lottolocos/...) e cópia no blob (StorageFactory.Bets, mesmo caminho relativo)
    /// dos arquivos .dat das apostas.
    /// </summary>
    public static class BetFileStore
    {
        // Agendamentos de remoção de blobs: documentos { path, createDate (timestamp JavaScript) }.
        private const string Schedules = "blob-deletions";
        private const string BetsCollection = "#lottolocos#lotteries#bets";
        private const int PageLen = 10000;

        private static IDatabase Database => SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();

        internal static string CacheRoot => SingletonPattern<DatabaseManager>.Instance.WorkDirectory + "lottolocos";

        // Agenda a remoção das cópias no blob das apostas apagadas (antes do ClearRemoveds as apagar de vez).
        public static async Task<int> ReleaseRemovedBets()
        {
            // Without listing support there is no way to find a bet's blobs, so nothing is queued
            // and 0 is returned.
            if (StorageFactory.Bets is not IStorageListing listing) return 0;
            int count = 0;
            foreach (var doc in Database.ListRemovedDocuments(BetsCollection))
            {
                // The _id must split on '#' into exactly three parts, which are passed in order as
                // the user, lottery and bet of BuildBetPath; any other shape is skipped.
                string[] ids = doc.GetValue<string>("_id").Split('#');
                if (ids.Length != 3) continue;
                // ToList completes the listing before the awaited inserts. Each blob gets its own
                // schedule, so the result counts blobs, not bets.
                foreach (string blob in listing.ListObjects(FirebasePath.BuildBetPath(ids[0], ids[1], ids[2]) + "/").ToList())
                {
                    await Database.Collection(Schedules).AddAsync(new Dictionary<string, object>
                        { ["path"] = blob, ["createDate"] = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now) });
                    count++;
                }
            }
            return count;
        }

        public static async Task<int> PurgeScheduledDeletions(TimeSpan after)
        {
            var snapshot = await Database.Collection(Schedules).GetSnapshotAsync();
            if (snapshot == null) return 0;
            long limit = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now - after);
            int count = 0;
            foreach (var doc in snapshot.Documents)
            {
                // Schedules newer than the cutoff wait for a later run; with after set to one day,
                // a schedule created an hour ago is skipped.
                if (doc.GetValue<long>("createDate") > limit) continue;
                string path = doc.GetValue<string>("path");
                // A bet that is live again keeps its blob, but the schedule is deleted in both
                // cases, so each schedule is handled once.
                if (!await IsLiveBet(path))
                {
                    StorageFactory.Bets.RemoveObject(path);
                    count++;
                }
                await Database.Collection(Schedules).Document(doc.Id).DeleteAsync();
            }
            return count;
        }

        // A idade vem do metadado "createDate" (timestamp JavaScript) gravado no upload; sem ele o blob fica.
        public static async Task<int> SweepOrphanBlobs(TimeSpan minAge)
        {
            var storage = StorageFactory.Bets;
            if (storage is not IStorageListing listing || storage is not IStorageMetadata metadata) return 0;
            long limit = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now - minAge);
            int count = 0;
            foreach (string path in listing.ListObjects("lottolocos/").ToList())
            {
                string[] parts = path.Split('/');
                // Keeps only bet files. For example, lottolocos/u/lotteries/l/bets/b/x.dat splits
                // into seven parts, with lotteries at index 2 and bets at index 4.
                if (parts.Length < 7 || parts[2] != "lotteries" || parts[4] != "bets") continue;
                // A missing or unparsable createDate keeps the blob, and so does one newer than
                // minAge.
                if (!long.TryParse(metadata.GetMetadata(path).GetValueOrDefault("createDate"), out long created) || created > limit) continue;
                if (await IsLiveBet(path)) continue;
                storage.RemoveObject(path);
                count++;
            }
            return count;
        }

        // Só expira arquivos com cópia no blob; o uso é a data de gravação (ResolveBetFile a atualiza).
        public static Task<int> ExpireLocalCache(TimeSpan unusedFor, long maxBytes)
        {
            var root = new DirectoryInfo(CacheRoot);
            if (!root.Exists) return Task.FromResult(0);
            // Blob paths are compared with cache paths taken relative to the parent of the cache
            // root. Without listing support the set is empty, so no file is deleted.
            var copies = StorageFactory.Bets is IStorageListing listing
                ? listing.ListObjects("lottolocos/").ToHashSet() : new HashSet<string>();
            var files = root.EnumerateFiles("*.dat", SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).ToList();
            long total = files.Sum(f => f.Length);
            DateTime limit = DateTime.UtcNow - unusedFor;
            int count = 0;
            foreach (var file in files)
            {
                // Files are sorted oldest first, and the loop stops at the first one that is both
                // recent and within the cap; maxBytes of 0 or less disables the cap. Example:
                // three recent 40 MB files with a 100 MB cap delete the first one if it has a blob
                // copy, which leaves 80 MB, then stop at the second. Files with no blob copy are
                // kept but still count toward total.
                if (file.LastWriteTimeUtc >= limit && (maxBytes <= 0 || total <= maxBytes)) break;
                if (!copies.Contains(Path.GetRelativePath(root.Parent!.FullName, file.FullName).Replace(Path.DirectorySeparatorChar, '/'))) continue;
                long length = file.Length;
                file.Delete();
                total -= length;
                count++;
            }
            return Task.FromResult(count);
        }

        public static string ResolveBetFile(string userId, string lotteryId, string betId, string solutionFileName)
        {
            string relative = FirebasePath.BuildBetPath(userId, lotteryId, betId) + "/" + solutionFileName + ".dat";
            string local = SingletonPattern<DatabaseManager>.Instance.WorkDirectory + relative;
            if (File.Exists(local))
            {
                // Touching the write time marks the file as used, and ExpireLocalCache reads that
                // time as its age.
                File.SetLastWriteTimeUtc(local, DateTime.UtcNow);
                return local;
            }

            using var buffer = new MemoryStream();
            try
            {
                // Any exception from the download returns null before the local directory or file
                // is created.
                StorageFactory.Bets.DownloadObject(relative, buffer);
            }
            catch (Exception)
            {
                return null;
            }
            buffer.Position = 0;
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            using (var file = File.Create(local))
                BetFileCompression.WriteDecompressed(buffer, file);
            return local;
        }

        // Cópia no blob (comprimida, com "createDate" para a varredura de órfãos) do arquivo gravado no cache local.
        public static void UploadBetFile(string userId, string lotteryId, string betId, string solutionFileName)
        {
            string relative = FirebasePath.BuildBetPath(userId, lotteryId, betId) + "/" + solutionFileName + ".dat";
            string packed = Path.GetTempFileName();
            try
            {
                if (BetFileCompression.CompressToFile(SingletonPattern<DatabaseManager>.Instance.WorkDirectory + relative, packed) < 0)
                    throw new IOException("Falha comprimindo " + relative);
                using var stream = File.OpenRead(packed);
                // Only with metadata support does the blob carry createDate; without it,
                // SweepOrphanBlobs never removes the blob.
                if (StorageFactory.Bets is IStorageMetadata metadata)
                    metadata.UploadObject(relative, "application/octet-stream", stream,
                        new Dictionary<string, string> { ["createDate"] = JavascriptUtil.GetJavascriptTimeStamp(DateTime.Now).ToString() }, true);
                else
                    StorageFactory.Bets.UploadObject(relative, "application/octet-stream", stream);
            }
            finally
            {
                // The temporary compressed file is deleted whether the upload succeeds or throws.
                File.Delete(packed);
            }
        }

        // Apaga o arquivo (cache local e cópia no blob) que uma solução nova substituiu.
        public static void RemoveBetFile(string userId, string lotteryId, string betId, string solutionFileName)
        {
            string relative = FirebasePath.BuildBetPath(userId, lotteryId, betId) + "/" + solutionFileName + ".dat";
            File.Delete(SingletonPattern<DatabaseManager>.Instance.WorkDirectory + relative);
            StorageFactory.Bets.RemoveObject(relative);
        }

        // Zip com a listagem: uma aposta por linha, números separados por espaço e coringas depois de '|'.
        public static Stream GetPrepareFileStream(string userId, string lotteryId, string betId, string solutionFileName)
        {
            string local = ResolveBetFile(userId, lotteryId, betId, solutionFileName);
            if (local == null) return null;
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and the
            // caller owns the returned stream.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("listagem.txt").Open()))
            {
                for (int page = 0; ; page++)
                {
                    var items = BetFile.GetBetItemsFromFile(page, PageLen, 0, local);
                    foreach (var item in items)
                        writer.WriteLine(string.Join(" ", item.bet) + (item.jockers.Length > 0 ? " | " + string.Join(" ", item.jockers) : ""));
                    // A short page ends the loop: 25000 items read pages 0, 1 and 2, the last
                    // holding 5000. An exact multiple of PageLen costs one extra empty read.
                    if (items.Count < PageLen) break;
                }
            }
            zip.Position = 0;
            return zip;
        }

        // Viva: o documento da aposta (os 6 primeiros segmentos do caminho do blob) existe e não foi removido.
        private static async Task<bool> IsLiveBet(string blobPath)
        {
            // The first six segments, for example lottolocos/u/lotteries/l/bets/b, name the bet
            // document, and only _removed is fetched.
            var snapshot = await Database.Document(string.Join("/", blobPath.Split('/').Take(6)))
                .GetSnapshotSpecificFieldsAsync(new[] { "_removed" });
            // A null snapshot, a missing document or _removed set to true all count as not live.
            return snapshot != null && snapshot.Exists && !snapshot.GetValue<bool>("_removed");
        }
    }

    /// <summary>
    /// Logs free space on the work directory's drive and the total size of cached .dat files, both
    /// in whole megabytes; the work is synchronous and a completed task is returned.
    /// </summary>
    public static class LocalStorageProbe
    {
        public static Task RefreshAsync()
        {
            var root = new DirectoryInfo(BetFileStore.CacheRoot);
            long freeBytes = new DriveInfo(Path.GetFullPath(SingletonPattern<DatabaseManager>.Instance.WorkDirectory)).AvailableFreeSpace;
            long cacheBytes = root.Exists ? root.EnumerateFiles("*.dat", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
            SelrivoDebugger.Instance.Log(102, $"Armazenamento local: {freeBytes / 1024 / 1024} MB livres, cache de apostas {cacheBytes / 1024 / 1024} MB");
            return Task.CompletedTask;
        }
    }
}
