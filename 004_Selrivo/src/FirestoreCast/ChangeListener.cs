using Google.Cloud.Firestore;
using Selrivo.Core.DatabaseInterfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FirestoreCast
{
    internal partial class ChangeListener : IChangeListener
    {
        /// <summary>
        /// Wraps the Firestore SDK listener so callers see the shared IChangeListener type; cancelling
        /// the caller's token stops it.
        /// </summary>
        public ChangeListener(FirestoreChangeListener listener, CancellationToken cancellationToken = default)
        {
            firestoreChangeListener = listener;
            cancellationToken.Register(() => listener.StopAsync(CancellationToken.None));
        }

        public Task ListenerTask => throw new NotSupportedException();

        public string Identifier => throw new NotSupportedException();

        /// <summary>
        /// Stopping is delegated to the SDK listener, which returns a task that completes when it
        /// stops.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            return firestoreChangeListener.StopAsync(cancellationToken);
        }
    }
}
