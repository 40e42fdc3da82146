/*
 * Keeps one SignalR hub connection for the process and uses it to request update authorization.
 * The constructor starts a fire-and-forget loop that builds a new connection and retries every 3
 * seconds until StartAsync succeeds. When the connection raises Closed, a second loop restarts
 * that same connection every 3 seconds. CanUpdateNowAsync asks the hub whether an update may run.
 * If the hub allows it, it calls PrepareToUpdate, runs the caller's callback, and starts the
 * UpdateManager.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Selrivo.Core.Application.Updates;
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Settings;
using Microsoft.AspNetCore.SignalR.Client;

namespace Selrivo.Core.RenviTiaGuard.Signalr
{
    public class SignalRConnection : IDisposable
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so the constructor runs once even if Instance is
        /// read at the same time from several threads.
        /// </summary>
        private static readonly Lazy<SignalRConnection> _instance = new Lazy<SignalRConnection>(() => new SignalRConnection());
        private HubConnection _connection;

        public static SignalRConnection Instance => _instance.Value;

        private SignalRConnection()
        {
            // This call is not awaited, so Instance returns before any connection exists.
            // _connection can be null or not connected for a while, which CanUpdateNowAsync
            // checks.
            _ = IniciarSignalRAsync();
        }

        private async Task IniciarSignalRAsync()
        {
            while (true)
            {
                try
                {
                    _connection = new HubConnectionBuilder()
                        .WithUrl(LocalSignalR.HubUrl())
                        .WithAutomaticReconnect()
                        .Build();

                    // With automatic reconnect enabled, SignalR raises Closed once its own
                    // reconnect attempts give up or the connection stops.
                    _connection.Closed += async error =>
                    {
                        Console.WriteLine("⚠\uFE0F Conexão perdida. Tentando reconectar...");
                        await ReconnectLoop();
                    };

                    await _connection.StartAsync();
                    Console.WriteLine("✅ Conectado ao SignalR");
                    break;
                }
                catch (Exception ex)
                {
                    // A conexão que falhou é descartada antes da próxima tentativa criar outra.
                    if (_connection != null) await _connection.DisposeAsync();
                    Console.WriteLine($"❌ Erro ao conectar: {ex.Message}. Tentando novamente em 3s...");
                    await Task.Delay(3000);
                }
            }
        }

        /// <summary>
        /// Waits 3 seconds before each StartAsync on the existing connection and loops until one
        /// succeeds.
        /// </summary>
        private async Task ReconnectLoop()
        {
            while (true)
            {
                try
                {
                    await Task.Delay(3000);
                    await _connection.StartAsync();
                    Console.WriteLine("✅ Reconectado ao SignalR");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ Erro ao tentar reconectar: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns true only when the connection is up, the hub answers yes, and PrepareToUpdate
        /// and DoUpdate return without throwing. Every other path returns false, with exceptions
        /// swallowed.
        /// </summary>
        internal async Task<bool> CanUpdateNowAsync(Action beforeLaunch = null)
        {
            try
            {
                if (_connection != null && _connection.State == HubConnectionState.Connected)
                {
                    Console.WriteLine("➡\uFE0F Solicitando autorização para atualização...");
                    var canUpdate = await _connection.InvokeAsync<bool>("CanUpdateNow");
                    Console.WriteLine($"✅ Pode atualizar? {canUpdate}");
                    if (canUpdate)
                    {
                        await _connection.InvokeAsync("PrepareToUpdate");
                        var updateManager = new UpdateManager();
                        var installRoot = InstallLayout.Root + Path.DirectorySeparatorChar;
                        // The callback runs after PrepareToUpdate and before DoUpdate, so Worker's
                        // cooldown mark is written even if DoUpdate then throws.
                        beforeLaunch?.Invoke();
                        updateManager.DoUpdate(true, false, AppDomain.CurrentDomain.FriendlyName, installRoot, true);
                        return true;
                    }
                }
                else
                {
                    Console.WriteLine("❗ Conexão não está ativa para checar atualização.");
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public void Dispose()
        {
            // DisposeAsync is started but not awaited, and nothing happens when no connection was
            // ever built.
            _ = _connection?.DisposeAsync();
        }
    }
}
