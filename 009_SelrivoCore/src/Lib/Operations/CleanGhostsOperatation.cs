/*
 * Removes users that the web API reports as ghosts, both from the "lottolocos" collection and from
 * per-user folders under the work directory. Execute runs RemoveGhostsAsync only when more than
 * two hours have passed since its last run, and blocks until it finishes. That pass first walks
 * every document in the collection and asks IsUserGhost about its URL-encoded id; for each ghost
 * it deletes the folder with that encoded name and then the document. It then walks every
 * subfolder of the root, treats the folder name as an already-encoded id, and deletes ghost
 * folders along with any matching document from the earlier snapshot.
 */
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.Commom;
using System;
using System.Collections.Generic;
using System.IO;
using Selrivo.Core.Commom.Settings;
using Selrivo.Core.Commom.Debugger;
using System.Web;
using System.Linq;
using System.Threading.Tasks;

namespace Selrivo.Core.Lib.Operations
{
    public class CleanGhostsOperatation
    {

        /// <summary>
        /// Starts at MinValue, so the first Execute call always runs the sweep; it is set before
        /// the sweep, so a sweep that throws still waits two hours before the next try.
        /// </summary>
        private DateTime _lastUpdate = DateTime.MinValue;

        private IChangeListener? _listen;
        public void Execute()
        {
            // Local time is used and the test is strictly greater, so a call exactly two hours
            // after the last run is skipped.
            if ((DateTime.Now - _lastUpdate).TotalHours > 2.0)
            {
                _lastUpdate = DateTime.Now;
                // Wait blocks the calling thread until the sweep ends; an exception from the sweep
                // surfaces wrapped in an AggregateException.
                RemoveGhostsAsync().Wait();
            }
        }
        /// <summary>
        /// A document-only variant of the sweep: it checks each document's encoded id and deletes
        /// the folder and the document, but it does not scan leftover folders.
        /// </summary>
        public async Task RemoveGhostsAsyncxx()
        {
            var data = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("lottolocos").GetSnapshotAsync();
            string path = Path.Combine(SingletonPattern<LanlaRiaConfig>.Instance.Settings.WorkDirectory, "lottolocos");

            foreach (var d in data.Documents)
            {
                string user = d.Id;
                string user_encode = HttpUtility.UrlEncode(user);

                if(await SingletonPattern<WebApiConnection>.Instance.IsUserGhost(user_encode))
                {
                    string folder = Path.Combine(path, user_encode);
                    if (Directory.Exists(folder))
                    {
                        try
                        {
                            // The recursive delete is wrapped in an empty catch, so a folder that
                            // cannot be deleted does not stop the document deletion below.
                            Directory.Delete(folder, true);
                        }
                        catch { }
                    }
                    await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("lottolocos").Document(user).DeleteAsync();
                }
            }
        }
        public async Task RemoveGhostsAsync()
        {
            var database = SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase();
            // The same collection handle serves the snapshot read and every document delete in
            // both steps.
            var collection = database.Collection("lottolocos");

            // 1. Obtém todos os usuários do Mongo
            var data = await collection.GetSnapshotAsync();
            // Folder names under this root are URL-encoded document ids. The set built next holds
            // those same encoded ids, compared case-insensitively, and it comes from the snapshot
            // taken before step 3 deletes anything.
            string path = Path.Combine(SingletonPattern<LanlaRiaConfig>.Instance.Settings.WorkDirectory, "lottolocos");

            // 2. Colete IDs dos usuários que estão no Mongo
            var mongoUsers = new HashSet<string>(
                data.Documents.Select(d => HttpUtility.UrlEncode(d.Id)),
                StringComparer.OrdinalIgnoreCase
            );

            // ----------------------------------------------------------
            // 3. Remover usuários do Mongo que não existem no Web
            // ----------------------------------------------------------
            foreach (var doc in data.Documents)
            {
                Console.WriteLine("Analisando usuario:" + doc.Id);
                string encoded = HttpUtility.UrlEncode(doc.Id);

                // The id is encoded before the call, e.g. "a b" becomes "a+b", which matches the
                // folder name used below.
                if (await SingletonPattern<WebApiConnection>.Instance.IsUserGhost(encoded))
                {
                    // remove pasta caso exista
                    string folder = Path.Combine(path, encoded);
                    // The try covers both Exists and Delete, so any IO error is ignored and the
                    // document deletion still runs.
                    try
                    {
                        if (Directory.Exists(folder))
                        {
                            Console.WriteLine("Apagando pasta:" + doc.Id);
                            Directory.Delete(folder, true);
                        }
                    }
                    catch { }

                    // remove do Mongo
                    await collection.Document(doc.Id).DeleteAsync();
                }
            }

            // ----------------------------------------------------------
            // 4. Remover pastas de usuários que não existem no Web
            // ----------------------------------------------------------
            // Without the root folder there are no folders to check; the documents were still swept above.
            var folders = Directory.Exists(path) ? Directory.GetDirectories(path) : Array.Empty<string>();

            // Folders of ghosts deleted in step 3 are already gone; this pass finds folders that
            // have no document, or that were not ghosts a moment ago.
            foreach (var f in folders)
            {
                // f is the full directory path, and only its last segment is used as the id.
                string encoded = f;
                Console.WriteLine("Analisando pasta :" + encoded);

                // pasta representa o ID (codificando), então comparamos com URL-encoded
                string folderName = Path.GetFileName(encoded);
                // The folder name is passed without further encoding, since it is already in
                // encoded form.
                if(await SingletonPattern<WebApiConnection>.Instance.IsUserGhost(folderName))
                {
                    try
                    {
                        Console.WriteLine("Apagando pasta:" + folderName);
                        Directory.Delete(encoded, true);
                    }
                    catch { }
                    // Decoding reverses the folder-name encoding, e.g. "a+b" becomes "a b", which
                    // gives the document id to delete.
                    string data_folder = HttpUtility.UrlDecode(folderName);                    

                    // The encoded name is checked against the pre-deletion snapshot set, so a
                    // document already removed in step 3 may be deleted again here; that failure
                    // is ignored.
                    if (mongoUsers.Contains(folderName))
                    {
                        try
                        {
                            await collection.Document(data_folder).DeleteAsync();
                        }
                        catch { }
                    }
                }
            }
        }

    }
}
