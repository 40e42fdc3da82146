/*
 * A collection that also works as a query: it adds a document built from a dictionary, gets a
 * document by id, or deletes itself.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selrivo.Core.DatabaseInterfaces;

public interface ICollectionReference : IQuery
{
    string Id { get; }
    string Path { get; }
    Task AddAsync(Dictionary<string, object> dic);
    IDocumentReference Document(string id);
    Task<IWriteResult> DeleteAsync();
}
