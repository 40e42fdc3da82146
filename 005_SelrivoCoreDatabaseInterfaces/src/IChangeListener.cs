/*
 * A handle to a running listener: it exposes the listener's task and an identifier, and StopAsync
 * takes an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.DatabaseInterfaces;

public interface IChangeListener
{
    Task ListenerTask { get; }
    string Identifier { get; }

    Task StopAsync(CancellationToken cancellationToken = default);

    string ToString();
}
