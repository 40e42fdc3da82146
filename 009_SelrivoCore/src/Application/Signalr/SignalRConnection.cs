/*
 * Keeps one process-wide SignalR client connection to the local hub and passes each hub "ShowGui"
 * message to whatever delegate is stored in ShowGuiEvent. The first read of Instance runs the
 * private constructor, which starts connecting in the background, so Instance returns before a
 * connection exists and callers should check IsConnected before sending. After the first
 * successful start, a Closed event hands the same connection object to ReconnectLoop.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace Selrivo.Core.Application.Signalr
{
    public class SignalRConnection : IDisposable
    {
        /// <summary>
        /// Lazy uses its default thread-safe mode, so concurrent first reads of Instance construct
        /// one object and start one connect loop.
        /// </summary>
        private static readonly Lazy<SignalRConnection> _instance = new(() => new SignalRConnection());

        public static SignalRConnection Instance => _instance.Value;

        public Action<string> ShowGuiEvent { get; set; }

        private HubConnection _connection;

        private SignalRConnection()
        {
            // The connect task is discarded, so the constructor returns at once while connecting
            // continues in the background.
            _ = IniciarSignalRAsync();
        }

        private async Task IniciarSignalRAsync()
        {
                // Tenta até conectar
                while (true)
                {
                    try
                    {
                        // Each attempt builds a new connection, so the handlers and the Closed
                        // subscription are attached to the same object that StartAsync is then
                        // called on.
                        _connection = new HubConnectionBuilder()
                                    .WithUrl(Selrivo.Core.Commom.LocalSignalR.HubUrl(), options =>
                                    {
                                        options.UseDefaultCredentials = true;
                                    })
                                    .WithAutomaticReconnect()
                                    .Build();
                        RegistrarHandlers();
                        // Trata a desconexão e tenta reconectar
                        _connection.Closed += async (error) =>
                        {
                            Console.WriteLine("?? SignalR desconectado. Tentando reconectar...");
                            // Closed fires once WithAutomaticReconnect's own retries have given up
                            // or the connection is stopped, and this loop then retries StartAsync
                            // every 3 seconds.
                            await ReconnectLoop(); // reconectar
                        };

                        await _connection.StartAsync();
                        Console.WriteLine("? SignalR conectado.");
                        break; // sai do loop quando conectado

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"? Erro ao conectar SignalR: {ex.Message}. Tentando em 3s...");
                        await Task.Delay(3000); // aguarda antes de tentar novamente
                    }
                }
        }
        private async Task ReconnectLoop()
        {
            while (true)
            {
                try
                {
                    await Task.Delay(3000);
                    await _connection.StartAsync();
                    Console.WriteLine("? Reconectado ao SignalR.");
                    break;

                }
                catch (Exception ex)
                {
                    Console.WriteLine($"? Falha ao reconectar: {ex.Message}");
                }
            }
        }

        private void RegistrarHandlers()
        {
            _connection.On<string>("ShowGui", args => ShowGuiEvent?.Invoke(args));
        }

        private void RegisterLocalApplication()
        {
        }


        public void Dispose()
        {
            _connection?.DisposeAsync();
        }

        internal void SendMessageToShowGui(string args)
        {
            _connection.InvokeAsync("SendMessageToShowGui", args);
        }

        internal bool IsConnected() => _connection != null && _connection.State == HubConnectionState.Connected;
    }
}
