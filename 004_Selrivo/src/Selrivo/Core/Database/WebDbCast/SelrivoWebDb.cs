/*
 * Implements the database interface on top of one shared WebApiConnection, handing that same
 * connection to every storage, collection and document reference it creates. Document paths are
 * split so that the last segment becomes the document id and the rest the collection path.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.WebDbCast
{
    class SelrivoWebDb : Selrivo.Core.DatabaseInterfaces.IDatabase
    {
        public WebApiConnection _webApiConnection;

        public SelrivoWebDb()
        {
            // Taken from SingletonPattern, so all instances share one connection and its
            // listeners.
            _webApiConnection = SingletonPattern<WebApiConnection>.Instance;
        }

        public IStorage Storage
        {
            get
            {
                // A new Storage object is built on each access.
                return new Storage(_webApiConnection);
            }
        }

        public List<IDocumentSnapshot> ListRemovedDocuments(string collectionName)
        {
            throw new NotImplementedException();
        }

        public long MarkExpired(long nowTimestamp)
        {
            throw new NotImplementedException();
        }

        public void ClearRemoveds(List<string> collectionNames, string ownerId, bool removed, bool recursive = false)
        {
            throw new NotImplementedException();
        }

        public ICollectionReference Collection(string path)
        {
            return new CollectionReference(path, _webApiConnection);
        }

        public IChangeListener CreateListener(string path, string id, Action<IChangeSnapshot> callback, string identifier = null, CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException();
        }

        public IDocumentReference Document(string path)
        {
            // Splits off the last segment as the id: "games/42/moves/7" gives collection
            // "games/42/moves" and id "7". The path needs at least one "/"; without one the
            // Substring length is negative and it throws.
            var lastPath = path.Split("/").ToList().Last();
            return new DocumentReference(path.Substring(0, path.Length - lastPath.Length - 1), lastPath, _webApiConnection);
        }

        public char GetCollectionSeparator()
        {
            return WebDBConstants.CollectionSeparator;
        }

        public List<string> ListRootCollectionNames()
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ICollectionReference> ListRootCollections()
        {
            throw new NotImplementedException();
        }

        public Task UpdateIndexes(Dictionary<string, string[]> keyValuePairs)
        {
            throw new NotImplementedException();
        }
    }
}
