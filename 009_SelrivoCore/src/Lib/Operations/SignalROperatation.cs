using Selrivo.Core.Commom;
using Selrivo.Core.Database.WebDbCast;
using Selrivo.Lib.Utils;

namespace Selrivo.Core.Lib.Operations;

/// <summary>
/// Mantém a conexão com o hub da Web API como servidor local: arquivos de apostas para a
/// plataforma, listeners do banco e o anúncio desta máquina.
/// </summary>
public class SignalROperatation
{
    private bool _announced;

    public void Execute()
    {
        var connection = SingletonPattern<WebApiConnection>.Instance;
        connection.ResolveBetFile = BetFileStore.ResolveBetFile;
        connection.GetPrepareFileStream = BetFileStore.GetPrepareFileStream;
        connection.Start(WebApiConnection.WebApiConnectionModes.LocalServer);

        // Anuncia uma vez a cada (re)conexão; a reconexão já reanuncia pelo ReconnectListenersAsync.
        var connected = connection.IsConnected();
        if (connected && !_announced)
            connection.AnnounceMachineAsync().GetAwaiter().GetResult();
        _announced = connected;
    }
}
