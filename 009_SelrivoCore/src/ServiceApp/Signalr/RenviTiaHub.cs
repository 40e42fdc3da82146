using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.InterCommunication;
using Selrivo.Core.Lib.Operations;

namespace Selrivo.Core.Lib.Signalr
{
    /// <summary>
    /// Hub local (/lanlaria) do RenviTiaServer. A GUI entra com ?session=&lt;sessão&gt; na URL; o
    /// Guard pergunta se pode atualizar.
    /// </summary>
    public class RenviTiaHub : Hub
    {
        /// <summary>Sessão da GUI → conexão.</summary>
        private static readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();

        public override Task OnConnectedAsync()
        {
            var session = Context.GetHttpContext()?.Request.Query["session"].ToString();
            if (!string.IsNullOrEmpty(session))
                _sessions[session] = Context.ConnectionId;
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            foreach (var pair in _sessions.Where(x => x.Value == Context.ConnectionId))
                _sessions.TryRemove(pair.Key, out _);
            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>Pode atualizar quando nenhum CoverProcess está calculando.</summary>
        public bool CanUpdateNow() =>
            !Process.GetProcesses().Any(x => x.ProcessName.StartsWith(CoverProcessLauncher.ProcessName, StringComparison.Ordinal));

        /// <summary>Avisa as GUIs para salvar e fechar antes de o atualizador trocar os arquivos.</summary>
        public async Task PrepareToUpdate()
        {
            SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Preparando para atualizar: avisando as GUIs");
            await Clients.Others.SendAsync("PrepareToUpdate");
        }

        public Task SendMessageToShowGui(string args) => Clients.Others.SendAsync("ShowGui", args);

        /// <summary>
        /// Estado das sessões da GUI para a Web API (GetClientServerStatus / SendToLocalServer).
        /// </summary>
        public class GuiStatusProvider : IGuiStatusProvider
        {
            private readonly IHubContext<RenviTiaHub> _hubContext;

            public GuiStatusProvider(IHubContext<RenviTiaHub> hubContext)
            {
                _hubContext = hubContext;
            }

            public IReadOnlyCollection<string> Sessions => _sessions.Keys.ToArray();

            public bool ContainsSssion(string sessionIdentifier) =>
                sessionIdentifier != null && _sessions.ContainsKey(sessionIdentifier);

            public Task<bool> HasGuiClientReady() => Task.FromResult(!_sessions.IsEmpty);

            public Task SendToLocalServer(string sessionIdentifier, string option, object message) =>
                _sessions.TryGetValue(sessionIdentifier, out var connectionId)
                    ? _hubContext.Clients.Client(connectionId).SendAsync(option, message)
                    : Task.CompletedTask;
        }
    }

    /// <summary>
    /// Guarda o contexto do hub local para quem envia mensagens fora dos métodos do hub.
    /// </summary>
    public class SignalRHub
    {
        public static SignalRHub Instance { get; } = new SignalRHub();

        public IHubContext<RenviTiaHub> Hub { get; private set; }

        public void SetHub(IHubContext<RenviTiaHub> hub)
        {
            Hub = hub;
        }
    }
}
