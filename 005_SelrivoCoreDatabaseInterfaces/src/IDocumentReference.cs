/*
 * A reference to one document: it reads the document whole or only selected fields, writes or
 * deletes it, watches it for changes, and reaches its subcollections by path or by listing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.DatabaseInterfaces
{
    public interface IDocumentReference
    {
        bool Exists { get; }

        Task<IDocumentSnapshot> GetSnapshotAsync();

        Task<IDocumentSnapshot> GetSnapshotSpecificFieldsAsync(string[] fields);

        /// <summary>
        /// SetAsync, SetFieldsAsync and UnsetFieldsAsync share one signature. SetOptions defaults
        /// to null here, and the cancellation token is optional.
        /// </summary>
        Task<IWriteResult> SetAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default);

        Task<IWriteResult> SetFieldsAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default);

        Task<IWriteResult> DeleteAsync();

        /// <summary>
        /// There are two overloads: one takes an async callback that also receives the token, the
        /// other a plain Action. Both return an IChangeListener that can later be stopped.
        /// </summary>
        IChangeListener Listen(Func<IDocumentSnapshot, CancellationToken, Task> callback, CancellationToken cancellationToken = default);
        IChangeListener Listen(Action<IDocumentSnapshot> callback, CancellationToken cancellationToken = default);

        T GetValue<T>(string key);

        ICollectionReference Collection(string path);

        IEnumerable<ICollectionReference> ListCollections();

        Task<IWriteResult> UnsetFieldsAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default);
    }
}
