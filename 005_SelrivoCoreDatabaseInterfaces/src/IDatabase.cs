/*
 * Entry point to the document store: it returns collection and document references by path, and
 * creates listeners that pass IChangeSnapshot values to a callback. It also lists root collections
 * by name or by reference and exposes an IStorage object store. Separate calls handle removed and
 * expired documents, and UpdateIndexes takes index key arrays grouped under string keys.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.DatabaseInterfaces
{
    public interface IDatabase
    {
        IStorage Storage { get; }

        void ClearRemoveds(List<string> collectionNames, string ownerId, bool removed, bool recursive = false);

        long MarkExpired(long nowTimestamp);

        List<IDocumentSnapshot> ListRemovedDocuments(string collectionName);

        ICollectionReference Collection(string path);

        IChangeListener CreateListener(string path, string id, Action<IChangeSnapshot> callback, string identifier = null, CancellationToken cancellationToken = default);

        IDocumentReference Document(string path);

        char GetCollectionSeparator();

        List<string> ListRootCollectionNames();

        IEnumerable<ICollectionReference> ListRootCollections();

        Task UpdateIndexes(Dictionary<string, string[]> keyValuePairs);
    }
}
