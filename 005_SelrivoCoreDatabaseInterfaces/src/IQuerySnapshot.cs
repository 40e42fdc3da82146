/*
 * A query result that can be enumerated as document snapshots or read as an indexed list with a
 * count.
 */
using System.Collections.Generic;

namespace Selrivo.Core.DatabaseInterfaces
{
    public interface IQuerySnapshot : IEnumerable<IDocumentSnapshot>
    {
        int Count { get; }

        IReadOnlyList<IDocumentSnapshot> Documents { get; }
    }
}
