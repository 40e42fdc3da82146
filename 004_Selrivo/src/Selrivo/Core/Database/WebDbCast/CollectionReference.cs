/*
 * Collection over a web API connection: the constructor passes the path, a null second argument
 * and the connection to the Query base, and each operation sends the inherited Path through
 * _webApiConnection. Document, Doc and the returned references share that connection.
 */
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.DatabaseInterfaces;

namespace Selrivo.Core.Database.WebDbCast {
    public class CollectionReference : Query, ICollectionReference
    {
        public CollectionReference(string path, WebApiConnection webApiConnection):base(path, null, webApiConnection)
        {
        }

        /// <summary>
        /// The constructor sets neither Id nor Parent.
        /// </summary>
        public string Id { get; set; }
        public IDocumentReference? Parent { get; set; }

        public async Task<IWriteResult> DeleteAsync()
        {
            await _webApiConnection.DeleteCollectionAsync(Path);
            return new WriteResult();
        }

        public IDocumentReference Doc(string? docId = null)
        {
            return new DocumentReference(Path, docId, _webApiConnection);
        }

        public async Task<IDocumentReference> AddAsync(IDictionary<string, object?> data)
        {
            var result = await _webApiConnection.AddDocumentAsync(Path, data);
            // The reference uses the id the server assigned, while the Dictionary overload of
            // AddAsync discards the result.
            return new DocumentReference(Path, result.Id, _webApiConnection);
        }

        public IDocumentReference Document(string id)
        {
            return new DocumentReference(Path, id, _webApiConnection);
        }

        public async Task AddAsync(Dictionary<string, object?> dic)
        {
            await _webApiConnection.AddDocumentAsync(Path, dic);
        }
    }
}
