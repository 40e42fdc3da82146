/*
 * Holds the BSON documents a query returned and converts each into a DocumentSnapshot once, when
 * constructed.
 */
using Selrivo.Core.DatabaseInterfaces;
using MongoDB.Bson;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selrivo.Core.Database.MongoCast
{
    public class QuerySnapshot : IQuerySnapshot
    {
        public List<BsonDocument> _bsonDocs;
        public List<DocumentSnapshot> _documents;
        public QuerySnapshot(List<BsonDocument> docs)
        {
            _bsonDocs = docs;
            _documents = _bsonDocs.Select(x => new DocumentSnapshot(x)).ToList();
        }
        /// <summary>
        /// Count reads the raw list, which the constructor converts one-to-one into Documents.
        /// </summary>
        public int Count => _bsonDocs.Count;
        public IReadOnlyList<IDocumentSnapshot> Documents => _documents;

        public IEnumerator<IDocumentSnapshot> GetEnumerator()
        {
            return _documents.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _documents.GetEnumerator();
        }
    }
}
