/*
 * Wraps a list of document dictionaries as DocumentSnapshot objects, made once at construction,
 * and exposes them through counts, lists, a callback and enumeration.
 */
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Selrivo.Core.Database.WebDbCast
{
    public class QuerySnapshot : IQuerySnapshot
    {
        private List<DocumentSnapshot> _docs;


        public QuerySnapshot(List<IDictionary<string, object>> docs)
        {
            // A null list gives an empty snapshot rather than a null inner list, so Size, Empty
            // and the enumerations work without checks.
            _docs = docs != null ? docs.ConvertAll(x => new DocumentSnapshot(x)) : new List<DocumentSnapshot>();
        }

        public IQuery Query => throw new NotImplementedException("Method not implemented. QuerySnapshot");

        public ISnapshotMetadata Metadata => throw new NotImplementedException("Method not implemented. QuerySnapshot");

        /// <summary>
        /// Docs returns a fresh copy on each call, while Documents exposes the held list itself.
        /// </summary>
        public List<IDocumentSnapshot> Docs => new List<IDocumentSnapshot>(_docs);

        public int Size => _docs.Count;

        public bool Empty => Size == 0;

        public int Count => _docs.Count;

        public IReadOnlyList<IDocumentSnapshot> Documents => this._docs;

        public void ForEach(Action<IDocumentSnapshot> callback)
        {
            _docs.ForEach((item) => { callback(item); });
        }

        public IEnumerator<IDocumentSnapshot> GetEnumerator()
        {
            return _docs.GetEnumerator();
        }

        public bool IsEqual(IQuerySnapshot other)
        {
            throw new NotImplementedException("Method not implemented. QuerySnapshot");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }
    }
}
