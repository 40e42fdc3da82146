/*
 * Represents one change subscription held on a SignalR hub. The constructor fixes a numeric
 * control id and the watched path. Listen registers both with the hub, together with the query
 * operations. A snapshot coming back is routed here when Match finds the same control id and path,
 * and Fire then hands it to the callback. StopAsync with a connection asks the hub to drop the
 * subscription, while the token-based StopAsync only detaches this listener from its
 * WebApiConnection.
 */
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Core.DatabaseInterfaces;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Change listener registered on the WebApi hub through SignalR.
/// </summary>
public partial class ChangeListener : IChangeListener
{

    public ChangeListener(string path, string id, List<QueryOperation> queryOperations, WebApiConnection webApiConnection, Action<ChangeSnapshot> callback)
    {
        _webApiConnection = webApiConnection;
        // Takes the counter's current value and then advances it; the resulting number, as a
        // string, is the key the hub uses for Listen and StopListener.
        _controlId = _counter++;
        _queryOperations = queryOperations;
        _callback = callback;
        // With path "users" and id "abc" the key is "users/abc"; a null id keeps just "users".
        // Match compares against this exact string.
        _fullPath = id != null ? $"{path}/{id}" : path;
    }

    public void StopAsync(HubConnection connection)
    {
        if (connection == null)
        {
            return;
        }

        if (connection.State != HubConnectionState.Disconnected)
        {
            _ = connection.SendAsync("StopListener", _controlId.ToString());
        }
    }

    public void Listen(HubConnection connection)
    {
        if (connection == null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        // The send is started without being awaited, so Listen returns before the hub has handled
        // the registration.
        _ = connection.SendAsync("Listen", _controlId.ToString(), _fullPath, _queryOperations);
    }

    public void Fire(ChangeSnapshot value)
    {
        _callback(value);
    }

    public bool Match(ChangeSnapshot value, string fullPath, string controlId)
    {
        return _controlId.ToString() == controlId && _fullPath == fullPath;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _webApiConnection.RemoveListener(this);
    }

    public int ControlId => _controlId;

    public Task ListenerTask => throw new NotSupportedException();

    public string Identifier => throw new NotSupportedException();
}
