/*
 * Recomputes the task counters for each user in "lottolocos" and makes sure users with pending
 * tasks appear in the shared waiting and processing lists. Execute runs FixUsersProcessAsync only
 * when more than two hours have passed since its last run, and blocks until it finishes. For each
 * document with an "id" field, the pass counts the user's waiting and processing task collections,
 * writes both counts back, and adds a marker document to the matching shared list when a count is
 * positive. Documents with only "_id" are flagged with deleteLocal instead. Markers are only ever
 * added here, never removed.
 */
using Selrivo.Core.Database;
using Selrivo.Core.DatabaseInterfaces;
using Selrivo.Core.Commom;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Selrivo.Core.Lib.Operations;

public class FixErrosOperatation
{
    public FixErrosOperatation()
    {
    }

    /// <summary>
    /// Starts at MinValue, so the first Execute call always runs the pass.
    /// </summary>
    private DateTime _lastUpdate = DateTime.MinValue;

    private IChangeListener? _listen;

    public void Execute()
    {
        if ((DateTime.Now - _lastUpdate).TotalHours > 2.0)
        {
            _lastUpdate = DateTime.Now;
            FixUsersProcessAsync().Wait();
        }
    }

    public async Task FixUsersProcessAsync()
    {
        var data = await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase().Collection("lottolocos").GetSnapshotAsync();

        foreach (var document in data.Documents)
        {
            // The branch depends on which key the document has; a document with neither "id" nor
            // "_id" is skipped.
            var items = document.ToDictionary();
            if(items.ContainsKey("id"))
            {
                string id =  items["id"].ToString();
                // For id "u1" this gives "lottolocos/u1/tasks/waiting/tasks".
                string waitingTasksPath = "lottolocos/" + id + "/tasks/waiting/tasks";
                long wCount = SingletonPattern<DatabaseManager>.
                    Instance.GetDefaultDatabase().Collection(waitingTasksPath).
                    GetCount();

                string processingTasksPath = "lottolocos/" + id + "/tasks/processing/tasks";
                long pCount = SingletonPattern<DatabaseManager>.
                    Instance.GetDefaultDatabase().Collection(processingTasksPath).
                    GetCount();

                System.Console.WriteLine(id + " " + wCount.ToString() + "/" + pCount.ToString());

                // Both counts are written even when they are zero, so stale counters are reset.
                await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase()
                .Collection("lottolocos")
                .Document(id)
                .SetFieldsAsync(new
                {
                    waitingTasksCount = wCount,
                    processingTasksCount = pCount
                });

                if (wCount > 0)
                {
                    // The marker is added only when absent, and an existing one is left as it is.
                    if (SingletonPattern<DatabaseManager>.
                    Instance.GetDefaultDatabase().Collection("tasks/lottolocos/waiting").Document(id).Exists == false)
                    {
                        await SingletonPattern<DatabaseManager>.
                        Instance.GetDefaultDatabase().Collection("tasks/lottolocos/waiting").Document(id).SetAsync(new { id = id });
                    }
                }

                if (pCount > 0)
                {
                    if (SingletonPattern<DatabaseManager>.
                    Instance.GetDefaultDatabase().Collection("tasks/lottolocos/processing").Document(id).Exists == false)
                    {
                        await SingletonPattern<DatabaseManager>.
                        Instance.GetDefaultDatabase().Collection("tasks/lottolocos/processing").Document(id).SetAsync(new { id = id });
                    }
                }
            }
            else if(items.ContainsKey("_id"))
            {
                // The document is addressed by its "_id" value.
                await SingletonPattern<DatabaseManager>.Instance.GetDefaultDatabase()
                .Collection("lottolocos")
                .Document(items["_id"].ToString())
                .SetAsync(new { deleteLocal = true });
            }
        }
    }

    public async Task FixMethodTasksProcessAsync()
    {
    }
}
