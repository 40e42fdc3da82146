/*
 * Wraps the application's web API and its SignalR hub behind one singleton instance. REST helpers
 * send authenticated JSON or multipart requests over the shared _http client, and each one logs in
 * on demand when _token is empty. The hub connection is rebuilt on every start or close. In
 * LocalServer mode it answers hub requests for bet-file pages, download preparation and GUI
 * status, and it passes change snapshots on to the registered ChangeListener objects. _token is
 * state shared by three users: Login sets it and may swap it for a machine server token through
 * ServerTokenExchange, each REST helper copies it into the _http Authorization header before
 * sending, and the hub reads it through AccessTokenProvider whenever it connects. Call order
 * matters: OnCreate must run before any REST call because it builds _http; DefineUser or
 * ServerTokenProvider must be set before the first call that logs in; Start must run before hub
 * calls such as GetItemsFromFile.
 */
using Selrivo.Core.Commom;
using Selrivo.Core.Commom.Bets;
using Selrivo.Core.Commom.Debugger;
using Selrivo.Core.Commom.InterCommunication;
using Selrivo.Core.Commom.Machines;
using Selrivo.Core.Commom.Models;
using Selrivo.Core.Database;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.WebDbCast
{
    public class WebApiConnection : SingletonPattern<WebApiConnection>
    {
        /// <summary>
        /// Replaced on every StartSignalRConnection pass and set to null by Stop, so it is null
        /// before the first start and after a stop; readers check for null or Connected state
        /// first.
        /// </summary>
        public HubConnection Connection { get; private set; }
        /// <summary>
        /// Built in OnCreate, not in the constructor. It is shared by all REST calls, whose
        /// Authorization default header is overwritten before each request, so concurrent calls all
        /// send whatever token was written last.
        /// </summary>
        private HttpClient _http;
        /// <summary>
        /// Checked by StartSignalRConnection before each attempt; setting it ends the retry loop
        /// and the Closed-triggered restarts.
        /// </summary>
        private bool _stopped;
        private string _token;
        private WebApiConnectionModes _mode;

        private List<ProgressListener> _progressListeners;
        private List<ChangeListener> _listeners;

        /// <summary>
        /// Subscription for the hub's CallbackGetBetItemsFromFile reply. Null means it is not yet
        /// registered on the current Connection, which is why StartSignalRConnection clears it when
        /// it builds a new connection.
        /// </summary>
        private IDisposable _callbackGetBetItemsHandler;

        public WebApiConnection()
        {
            _stopped = true;
            _listeners = new List<ChangeListener>();
            _progressListeners = new List<ProgressListener>();
            // Created unsignaled; GetItemsFromFile blocks on it until the hub reply handler calls
            // Set, or until the wait times out.
            _resetEvent = new AutoResetEvent(false);
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // Every request through _http goes through ReloginHandler, which receives this
            // instance.
            _http = new HttpClient(new ReloginHandler(this));
        }

        /// <summary>
        /// Static, so it is shared beyond this instance; it holds the reply of the most recent
        /// GetItemsFromFile call.
        /// </summary>
        private static IList<BetItem> _betItems;
        private AutoResetEvent _resetEvent;
        /// <summary>
        /// Host-supplied hooks used by the PrepareBetToDownload and GetBetItemsFromFile hub
        /// handlers; while ResolveBetFile is null a default path under the DatabaseManager work
        /// directory is used.
        /// </summary>
        public WebApiConnection.DelegateGetPrepareFileStream GetPrepareFileStream;
        public WebApiConnection.DelegateResolveBetFile ResolveBetFile;

        public void Start(WebApiConnectionModes mode)
        {
            // Only the first Start while stopped does anything; _starting blocks a second Start
            // while the first connect attempt is still retrying.
            if (_stopped && !_starting)
            {
                _starting = true;
                _mode = mode;
                _stopped = false;
                // Fire-and-forget: StartSignalRConnection keeps retrying until it connects or
                // _stopped is set, and only then does the continuation clear _starting, whether
                // the task succeeded or faulted.
                _ = StartSignalRConnection().ContinueWith(_ => _starting = false);
            }
        }

        /// <summary>
        /// async void, so callers cannot await the shutdown. Setting _stopped first makes any
        /// Closed-triggered StartSignalRConnection return at once instead of reconnecting.
        /// </summary>
        public async void Stop()
        {
            _stopped = true;
            if (Connection != null)
            {
                try
                {
                    await Connection.StopAsync();
                    await Connection.DisposeAsync();
                }
                catch
                {
                    // Prevent shutdown hangs if async disposal deadlocks
                }
                Connection = null;
            }
        }


        /// <summary>
        /// Each attempt disposes the old connection, builds a new one with the current handlers and
        /// starts it. A failed start waits 3 seconds and calls itself again, so the returned task
        /// completes only after a successful start or once _stopped is set.
        /// </summary>
        private async Task StartSignalRConnection()
        {
            if (_stopped)
            {
                return;
            }
            try
            {
                System.Console.WriteLine("Iniciando conexao SignalR...");

                var url = SelrivoEnvironment.SignalRAddress();

                // Any previous connection is disposed before a replacement is built, so only one
                // HubConnection exists at a time.
                if (Connection != null)
                {
                    await Connection.DisposeAsync();
                    Connection = null;
                }

                // The token provider is a lambda over _token, so each negotiate and reconnect
                // sends the token current at that moment; automatic reconnect handles short drops
                // before Closed fires.
                Connection = new HubConnectionBuilder()
                .WithUrl(url, options =>
                {
                    options.AccessTokenProvider = () =>
                    {
                        return Task.FromResult(_token);
                    };
                })
                .WithAutomaticReconnect()
                .Build();
                // O retorno de GetItemsFromFile fica registrado na conexao antiga: registra de novo nesta.
                _callbackGetBetItemsHandler = null;

                // Handlers go onto the new connection before StartAsync, so no hub message arrives
                // before they exist.
                RegistrarHandlers();

                Connection.Reconnecting += async error =>
                {
                    System.Console.WriteLine("Tentando reconectar...");
                };
                Connection.Reconnected += async connectionId =>
                {
                    System.Console.WriteLine("✅ Reconectado.");
                    // Not awaited: the handler returns before the machine announce and the
                    // listener re-attach finish.
                    ReconnectListenersAsync(); // garante reanexo
                };
                Connection.Closed += async error =>
                {
                    System.Console.WriteLine("⚠️ Conexão fechada. Esperando para tentar reconectar...");
                    // Closed fires once automatic reconnect gives up, and also after Stop; in the
                    // Stop case _stopped makes this call return without reconnecting.
                    await StartSignalRConnection();
                };

                await Connection.StartAsync();
                System.Console.WriteLine("✅ SignalR conectado.");
                // After the first successful start, this announces the machine and attaches each
                // listener to the new connection, as the Reconnected handler also does.
                ReconnectListenersAsync(); // garante reanexo

            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"❌ Erro ao conectar SignalR: {ex.Message}. Tentando novamente em 3 segundos...");
                // Fixed 3-second back-off; each retry is a nested await, not a loop.
                await Task.Delay(3000);
                await StartSignalRConnection();
            }
        }


        private void RegistrarHandlers()
        {
            // In Basic mode no handlers are registered, so hub calls to this client have no effect
            // on it.
            if (_mode != WebApiConnectionModes.LocalServer)
            {
                return;
            }

            Connection.On<string, string, string>("CallbackListener", (controlId, path, value) =>
            {
                if ( value != null)
                {
                    // Snapshots arrive as JSON text. fullDocument is converted through JSonUtil
                    // and cast to a dictionary, which throws InvalidCastException if the converted
                    // value is not a Dictionary<string, dynamic>.
                    var snapshot = JsonConvert.DeserializeObject<ChangeSnapshot>(value);
                    snapshot.fullDocument =
                        (Dictionary<string, dynamic>)JSonUtil.DeserializeData(snapshot.fullDocument);
                    // Fire runs while the list lock is held, so a listener must not add or remove
                    // listeners from inside Fire on this path; changing the list during the
                    // foreach would throw.
                    lock (_listeners)
                    {
                        foreach (var listener in _listeners)
                        {
                            if (listener.Match(snapshot, path, controlId))
                            {
                                listener.Fire(snapshot);
                            }
                        }
                    }
                }
            });


            Connection.On<string, int>("ProgressUpdated", (key, value) =>
            {
            });

            Connection.On("NewServerOnLine", () => ReconnectListenersAsync());

            // Example: userId u, lotteryId l, betId b and solutionFileName s with no
            // ResolveBetFile give WorkDirectory + BuildBetPath(u, l, b) + "/s.dat". A reply is
            // sent in both branches, an empty list when the file is missing, so the caller's wait
            // ends without timing out.
            Connection.On<string, string, string, string, string, int, int, int>("GetBetItemsFromFile", (connectionId, userId, lotteryId, betId, solutionFileName, pageIndex, pageLen, skip) =>
            {
                var local = ResolveBetFile != null
                    ? ResolveBetFile(userId, lotteryId, betId, solutionFileName)
                    : SingletonPattern<DatabaseManager>.Instance.WorkDirectory + FirebasePath.BuildBetPath(userId, lotteryId, betId) + "/" + solutionFileName + ".dat";
                if (!string.IsNullOrEmpty(local) && File.Exists(local))
                {
                    var items = BetFile.GetBetItemsFromFile(pageIndex, pageLen, skip, local);
                    // The reply is sent without awaiting it; send failures are not observed here.
                    Connection.InvokeAsync("CallbackGetBetItemsFromFile", connectionId, items);
                }
                else
                {
                    Connection.InvokeAsync("CallbackGetBetItemsFromFile", connectionId, new List<BetItem>());
                }
            });

            // Uploads the prepared stream as listagem.zip and replies with its FileToDownloadInfo.
            // The handler blocks on the upload through GetAwaiter().GetResult(). A missing
            // delegate, a null stream, an empty returned name or any exception all lead to a null
            // info in the reply, so the hub gets an answer in each case.
            Connection.On<string, string, string, string, string>("PrepareBetToDownload", (connectionId, userId, lotteryId, betId, solutionFileName) =>
            {
                FileToDownloadInfo info = null;
                try
                {
                    if (GetPrepareFileStream != null)
                    {
                        var stream = GetPrepareFileStream(userId, lotteryId, betId, solutionFileName);
                        if (stream != null)
                        {
                            info = UploadTransferFile(stream, "listagem.zip", userId, lotteryId, betId).GetAwaiter().GetResult();
                            if (string.IsNullOrEmpty(info?.Name))
                            {
                                info = null;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"PrepareBetToDownload falhou ({betId}): {ex}");
                    SentrySdk.CaptureException(ex);
                    info = null;
                }
                Connection.InvokeAsync("CallbackPrepareBetToDownload", connectionId, info);
            });

            // Replies only when a provider exists and knows the session identifier; otherwise no
            // callback is sent at all.
            Connection.On<string, string>("GetClientServerStatus", async (connectionIdOrigem, clientCookieIdentifier) =>
            {
                if (GuiStatusProviderRegistry.Provider == null) return;
                if (GuiStatusProviderRegistry.Provider.ContainsSssion(clientCookieIdentifier))
                {
                    var hasGui = await HasGuiClientReady();
                    System.Console.WriteLine("HasGuiClientReady " + hasGui);
                    var status = new LocalServerStatus { HasService = true, HasGui = hasGui };
                    await Connection.InvokeAsync("CallbackClientServerStatus", connectionIdOrigem, status);
                }
            });

            // userId and userEmail arrive with the call but are not passed on; only the session
            // identifier, the option and the message reach the provider.
            Connection.On<string, string, string, string, object>("SendToLocalServer", async (clientCookieIdentifier, userId, userEmail, option, message) =>
            {
                if (GuiStatusProviderRegistry.Provider == null) return;
                await GuiStatusProviderRegistry.Provider.SendToLocalServer(clientCookieIdentifier, option, message);
            });
        }


        public bool IsConnected()
        {
            return Connection != null && Connection.State == HubConnectionState.Connected;
        }

        /// <summary>
        /// Dereferences the provider without a null check, so callers must check
        /// GuiStatusProviderRegistry.Provider first, as the status handler does.
        /// </summary>
        private async Task<bool> HasGuiClientReady() =>
            await GuiStatusProviderRegistry.Provider.HasGuiClientReady();
 
        /// <summary>
        /// Connection may still be null when this runs, before Start completes;
        /// ReconnectListenersAsync attaches every stored listener again once a connection is up.
        /// </summary>
        public void AddListener(ChangeListener changeListener)
        {
            lock (_listeners)
            {
                _listeners.Add(changeListener);
            }
            changeListener.Listen(Connection);
        }

        /// <summary>
        /// Does nothing unless in LocalServer mode with a connected hub; failures are logged
        /// instead of thrown, so callers can fire it freely.
        /// </summary>
        public async Task AnnounceMachineAsync()
        {
            if (_mode != WebApiConnectionModes.LocalServer || Connection == null ||
                Connection.State != HubConnectionState.Connected)
            {
                return;
            }
            try
            {
                var local = await MachineIdentifier.GetLocalServerData();
                await Connection.SendAsync("AddClientMachine", local);
            }
            catch (Exception ex)
            {
                SelrivoDebugger.Instance.LogError("Falha ao anunciar a maquina no hub: " + ex.Message);
            }
        }
     

        /// <summary>
        /// Unlike AnnounceMachineAsync, this does not check connection state, so a failed SendAsync
        /// faults the returned task. Each listener is then fired with a null snapshot and attached
        /// to the current Connection, all under the list lock.
        /// </summary>
        public async Task ReconnectListenersAsync()
        {
            if (_mode != WebApiConnectionModes.LocalServer)
            {
                return;
            }
            var local = await MachineIdentifier.GetLocalServerData();
            await Connection.SendAsync("AddClientMachine", local);
            lock (_listeners)
            {
                foreach (var listener in _listeners)
                {
                    listener.Fire(null);
                    listener.Listen(Connection);
                }
            }
        }

        public void RemoveListener(ChangeListener changeListener)
        {
            lock (_listeners)
            {
                _listeners.Remove(changeListener);
            }
            // StopAsync is not awaited, so the listener is already off the list while its detach
            // may still be running.
            changeListener.StopAsync(Connection);
        }

        // ---- Token de servidor por maquina ------

        /// <summary>Troca o token do usuario pelo de servidor da maquina; resposta vazia segue
        /// com o token do usuario.</summary>
        public Func<string, Task<string>> ServerTokenExchange { get; set; }

        /// <summary>True quando o token atual e o de servidor da maquina.</summary>
        public bool HasServerToken => _hasServerToken;

        /// <summary>Tenta trocar o token atual pelo de servidor da maquina, sem novo login; sem
        /// resposta, segue com o token do usuario.</summary>
        public async Task TryUpgradeToServerTokenAsync()
        {
            // Skips when a server token is already held, no exchange hook exists, or there is no
            // user token to exchange. An empty reply keeps the user token and leaves
            // _hasServerToken false.
            if (_hasServerToken || ServerTokenExchange == null || string.IsNullOrEmpty(_token))
            {
                return;
            }
            var serverToken = await ServerTokenExchange(_token);
            if (!string.IsNullOrEmpty(serverToken))
            {
                // SetToken also updates the _http header, unlike Login, which assigns _token
                // directly.
                SetToken(serverToken);
                _hasServerToken = true;
            }
        }

        /// <summary>Troca o token do usuario por um de servidor, com o identificador da maquina,
        /// pelo endpoint proprio da API. Nulo quando ainda nao ha token de servidor - o chamador
        /// segue com o token do usuario.</summary>
        public async Task<string> ExchangeForServerTokenAsync(string userToken, string machineId)
        {
            // Uses its own HttpClient carrying the given user token, so neither ReloginHandler nor
            // the shared _http header is involved. A non-success status returns null, and so does
            // a success body without accessToken.
            using var client = new System.Net.Http.HttpClient();
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", userToken);
            var body = new System.Net.Http.StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(new { machineId }),
                System.Text.Encoding.UTF8, "application/json");
            var response = await client.PostAsync(SelrivoEnvironment.WebApiAddress + "/machines/token", body);
            if (!response.IsSuccessStatusCode)
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Token de servidor ainda nao disponivel ({(int)response.StatusCode}): seguindo com o token do usuario.");
                return null;
            }
            var result = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            var token = result.Value<string>("accessToken");
            if (!string.IsNullOrEmpty(token))
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Token de servidor obtido para {result.Value<string>("machineId")} (escopo {result.Value<string>("scope")}).");
            }
            return token;
        }

        /// <summary>Registra esta maquina como servidor local na API e grava o token devolvido.</summary>
        public async Task<bool> RegisterLocalServerAsync(string userToken)
        {
            // Any exception, including JSON parse errors, is logged and reported as false; the
            // token is saved only on success with a non-empty accessToken.
            try
            {
                var machineId = MachineIdentifier.TertiaryMachineId();
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", userToken);
                var body = new StringContent(JsonConvert.SerializeObject(new
                {
                    machineId,
                    operations = ServerOperations.TertiaryDefaults,
                    label = Environment.MachineName
                }), System.Text.Encoding.UTF8, "application/json");
                var response = await client.PostAsync(SelrivoEnvironment.WebApiAddress + "/machines/register", body);
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Servidor local nao registrado ({(int)response.StatusCode}): {text}");
                    return false;
                }
                var result = JObject.Parse(text);
                var token = result.Value<string>("accessToken");
                // Example: a body without expiresAtUtc, handled at 10:00 UTC on some day, stores
                // an expiry of 10:00 UTC thirty days later.
                var expires = result.Value<DateTime?>("expiresAtUtc") ?? DateTime.UtcNow.AddDays(30);
                if (string.IsNullOrEmpty(token)) return false;
                ServerTokenStore.Save(machineId, token, expires);
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, $"Servidor local {machineId} registrado; token gravado em {ServerTokenStore.FilePath}.");
                return true;
            }
            catch (Exception ex)
            {
                SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Falha registrando o servidor local: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Used by Login only when no user or password is defined; a null or empty result makes
        /// that login fail with code 400.
        /// </summary>
        public Func<string> ServerTokenProvider { get; set; }  // retorna o token gravado, se existir
        public string CurrentToken => _token;

        /// <summary>
        /// Logs in only when no token is held; a failed login throws InvalidOperationException with
        /// the server message instead of returning null.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            if (string.IsNullOrEmpty(_token))
            {
                var login = await Login();
                if (!login.Success)
                {
                    throw new InvalidOperationException($"Login falhou: {login.Message}");
                }
            }
            return _token;
        }

        /// <summary>
        /// Clears only the field. The next REST helper finds _token empty and logs in again before
        /// sending.
        /// </summary>
        public void InvalidateToken()
        {
            _token = null;
            _hasServerToken = false;
        }

        public void SetToken(string token)
        {
            _token = token;
            // _http is null until OnCreate runs; before that only the field changes.
            if (_http != null)
            {
                // Garante que o cliente HTTP tambem enviara o novo token
                _http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);
            }
        }

        /// <summary>
        /// Blocks the calling thread for up to 10 seconds and returns null on timeout. Calls must
        /// not overlap, because they share the static _betItems and the one _resetEvent, so a reply
        /// to one call could complete another.
        /// </summary>
        public IList<BetItem> GetItemsFromFile(String machineId, String lottolocoId, String lotteryId, String id, String solutionFileName, Int32 pageIndex, Int32 pageLen, Int32 skip)
        {
            // Pages larger than 50 items are rejected before any hub call.
            if (pageLen > 50) throw new Exception("O tamanho máximo da página de dados é 50");
            if (Connection == null || Connection.State != HubConnectionState.Connected)
                throw new InvalidOperationException("SignalR connection is not established.");

            _betItems = null;

            // An empty machineId targets "ServerMain".
            if (String.IsNullOrEmpty(machineId)) machineId = "ServerMain";

            // Clears a signal left by a reply that arrived after an earlier call had already timed
            // out.
            _resetEvent.Reset();

            // The reply handler is registered once per connection and then reused;
            // StartSignalRConnection clears the field so a rebuilt connection gets it again.
            if (_callbackGetBetItemsHandler == null)
            {
                _callbackGetBetItemsHandler = Connection.On<object[]>("CallbackGetBetItemsFromFile",
                    (items) =>
                    {
                        _betItems = items.Select(item => JsonConvert.DeserializeObject<BetItem>(item.ToString())).ToList();
                        _resetEvent.Set();
                    });
            }

            // Not awaited. An invoke failure goes only to Sentry, and the call then ends through
            // the 10-second timeout with null.
            Connection.InvokeAsync("GetBetItemsFromFile", machineId, lottolocoId, lotteryId, id, solutionFileName, pageIndex, pageLen, skip).ContinueWith(task =>
            {
                if (task.Exception != null)
                    SentrySdk.CaptureException(task.Exception);
            });

            if (!_resetEvent.WaitOne(TimeSpan.FromSeconds(10)))
            {
                _betItems = null;
             }

            return _betItems;
        }

        /// <summary>
        /// Logs in if needed and posts the stream as the multipart field asset. A non-success
        /// status throws. Length is read from the stream after the upload, so the stream must
        /// support Length.
        /// </summary>
        public async Task<Selrivo.Core.Commom.Models.FileToDownloadInfo> UploadTransferFile(Stream stream, string fileName, string userId, string lotteryId, string betId)
        {
            var route = SelrivoEnvironment.WebApiAddress + $"/SolutionBet/upload/{userId}/{lotteryId}/{betId}";
            if (string.IsNullOrEmpty(_token))
            {
                var login = await Login();
                if (!login.Success) throw new Exception($"Login falhou: {login.Message}");
            }
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using (var formData = new MultipartFormDataContent())
            {
                var content = new StreamContent(stream);
                content.Headers.Add("Content-Type", "application/octet-stream");
                formData.Add(content, "asset", fileName);

                var response = await _http.PostAsync(route, formData);

                response.EnsureSuccessStatusCode();
                JObject responseJson = JObject.Parse(await response.Content.ReadAsStringAsync());
                return new Selrivo.Core.Commom.Models.FileToDownloadInfo()
                {
                    Length = stream.Length,
                    Name = responseJson.Value<string>("fileName"),
                    Status = 1
                };
            }
        }
     
        /// <summary>
        /// With credentials, it posts them to the login route and keeps the returned accessToken in
        /// _token, replacing it with a server token when ServerTokenExchange yields one. Without
        /// credentials, it falls back to the stored server token. It does not update the _http
        /// header; the REST helpers set that before each request.
        /// </summary>
        public async Task<LoginResult> Login()
        {
            if (string.IsNullOrEmpty(_user) || string.IsNullOrEmpty(_password))
            {
                // Sem credenciais, usa o token de servidor gravado, se houver.
                var serverToken = ServerTokenProvider?.Invoke();
                // A stored server token counts as a successful login with no user details filled
                // in.
                if (!string.IsNullOrEmpty(serverToken))
                {
                    _token = serverToken;
                    _hasServerToken = true;
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Usando o token de servidor gravado pelo aplicativo.");
                    return new LoginResult { Success = true, Token = serverToken };
                }
                return new LoginResult { Message = "Usuário ou senha não definidos.", code = 400 };
            }

            var user = new
            {
                email = _user,
                password = _password
            };
            var data = new StringContent(JsonConvert.SerializeObject(user), Encoding.UTF8, "application/json");

            var route = SelrivoEnvironment.WebApiAddress + "/ApplicationUser/login";
            using (var client = new HttpClient())
            {
                var response = await client.PostAsync(route, data);
                var resp = await response.Content.ReadAsStringAsync();
                // Parsed as JSON whatever the status code, so a non-JSON error body throws here.
                JObject jsonData = JObject.Parse(resp);

                var token = jsonData.Value<string>("accessToken");

                if (token != null)
                {
                    SelrivoDebugger.Instance.Log(ErrorCode.NotTreated, "Login bem-sucedido: " + jsonData.Value<string>("email"));

                    _token = token;

                    // Troca o token do usuario pelo da maquina, se configurado.
                    _hasServerToken = false;
                    // Example: login returns token A and the exchange returns B; _token becomes B
                    // and _hasServerToken true, yet the result below still reports Token = A.
                    if (ServerTokenExchange != null)
                    {
                        var serverToken = await ServerTokenExchange(token);
                        if (!string.IsNullOrEmpty(serverToken))
                        {
                            _token = serverToken;
                            _hasServerToken = true;
                        }
                    }

                    return new LoginResult
                    {
                        Success = true,
                        Id = jsonData.Value<string>("id"),
                        Token = token,
                        Email = jsonData.Value<string>("email"),
                        FullName = jsonData.Value<string>("fullName"),
                        Fake = jsonData.Value<string>("fake")
                    };
                }
                else
                {
                    // Failure is signalled by a missing accessToken, not by the HTTP status; the
                    // server's message and code are passed through.
                    return new LoginResult
                    {
                        Message = jsonData.Value<string>("message"),
                        code = jsonData.Value<int>("code")
                    };
                }
            }
        }

        public bool IsRunning
        {
            // True from Start until Stop, including while the hub is still retrying its
            // connection.
            get { return !_stopped; }
        }

        public event DelegateBetItemsFromFile BetItemsFromFileEvent;
        public delegate void DelegateBetItemsFromFile(IList<BetItem> betItems);
        public delegate System.IO.Stream DelegateGetPrepareFileStream(string userId, string lotteryId, string betId, string solutionFileName);
        public delegate string DelegateResolveBetFile(string userId, string lotteryId, string betId, string solutionFileName);

        public enum WebApiConnectionModes
        {
            /// <summary>
            /// LocalServer enables the hub handlers, machine announcement and listener
            /// re-attachment; Basic only opens the connection.
            /// </summary>
            LocalServer = 0,
            Basic = 1,
        }

        /// <summary>
        /// Does not log in first: it sends whatever Authorization header _http last carried.
        /// </summary>
        public async Task<MongoBody> DeleteCollectionAsync(String path)
        {
            MongoBody body = new MongoBody() { Path = path, Data = null, QueryOperations = null };
            var route = SelrivoEnvironment.WebApiAddress + "/mongo/CollectionReference/Delete";
            var jsonBody = System.Text.Json.JsonSerializer.Serialize<MongoBody>(body);
            StringContent data = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            var response = await _http.PostAsync(route, data);
            response.EnsureSuccessStatusCode();
            return System.Text.Json.JsonSerializer.Deserialize<MongoBody>(
                await response.Content.ReadAsStringAsync());
        }

        public async Task<Boolean> DeleteDocumentAsync(String path)
        {
            MongoBody body = new MongoBody() { Path = path, Data = null, QueryOperations = null };
            var route = SelrivoEnvironment.WebApiAddress + "/mongo/DocumentReference/Delete";
            var jsonBody = System.Text.Json.JsonSerializer.Serialize<MongoBody>(body);
            StringContent data = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            var response = await _http.PostAsync(route, data);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadAsStringAsync();
            // True only when the body is exactly the text true; any other body, such as a quoted
            // or capitalised value, gives false.
            return result == "true";
        }
        public void AddProgressListener(ProgressListener progressListener)
        {
            lock (_progressListeners)
            {
                _progressListeners.Add(progressListener);
            }
        }

        /// <summary>
        /// Copies the list under the lock and fires outside it, so listeners may add or remove
        /// listeners from inside Fire here.
        /// </summary>
        public void FireAllListeners()
        {
            List<ChangeListener> listeners;

            // Protege o acesso à lista usando lock
            lock (_listeners)
            {
                listeners = new List<ChangeListener>(_listeners);
            }

            // Dispara eventos fora do lock
            foreach (var listener in listeners)
            {
                listener.Fire(null);
            }
        }

        public void RemoveProgressListener(ProgressListener progressListener)
        {
            lock (_progressListeners)
            {
                _progressListeners.Remove(progressListener);
            }
        }


        public async Task<Result> AddDocumentAsync(string path, dynamic data)
        {
            MongoBody body = new MongoBody() { Path = path, Data = data, QueryOperations = null };
            var result = await PostAsync<IDictionary<string, dynamic>>(body, "/mongo/DocumentReference/Add");
            // The id entry is converted to a string; a null value gives a null Id.
            return new Result { Id = result["id"]?.ToString() };
        }

        public async Task SetDocumentAsync(string path, dynamic data)
        {
            MongoBody body = new MongoBody() { Path = path, Data = data, QueryOperations = null };
            await PostAsync<bool>(body, "/mongo/DocumentReference/Set");
        }

        public async Task SetFieldsDocumentAsync(string path, dynamic data)
        {
            MongoBody body = new MongoBody() { Path = path, Data = data, QueryOperations = null };
            await PostAsync<bool>(body, "/mongo/DocumentReference/SetFields");
        }

        public async Task<IDictionary<string, dynamic>> GetDocumentSnapShotAsync(string path)
        {
            MongoBody body = new MongoBody() { Path = path, Data = null, QueryOperations = null };
            return await PostAsync<IDictionary<string, dynamic>>(body, "/mongo/DocumentReference/GetSnapshotAsync");
        }

        public async Task<IDictionary<string, dynamic>> GetSnapshotSpecificFieldsAsync(string path, string[] fields)
        {
            // The field names travel in Data, the slot that carries document data in the other
            // calls.
            MongoBody body = new MongoBody() { Path = path, Data = fields, QueryOperations = null };
            return await PostAsync<IDictionary<string, dynamic>>(body, "/mongo/DocumentReference/GetSnapshotSpecificFieldsAsync");
        }

        public async Task<List<IDictionary<string, dynamic>>> GetQuerySnapshotAsync(string path, List<QueryOperation> queryOperations)
        {
            var body = new MongoBody() { Path = path, Data = null, QueryOperations = queryOperations };
            return await PostCollectionAsync(body, "/mongo/Query/GetSnapshotAsync");
        }

        public async Task<int> GetQueryCountAsync(string path, List<QueryOperation> queryOperations)
        {
            var body = new MongoBody() { Path = path, Data = null, QueryOperations = queryOperations };
            // The response body is parsed by the int branch of PostAsync, so it must be a bare
            // integer such as 42.
            return await PostAsync<int>(body, "/mongo/Query/GetCountAsync");
        }

        /// <summary>
        /// Reporta ao servidor a variação de armazenamento do usuário.
        /// </summary>
        public async Task ReportStorageUsage(string userId, long deltaBytes, int deltaObjects)
        {
            // Skips the call when there is no user or when both deltas are zero.
            if (string.IsNullOrEmpty(userId) || (deltaBytes == 0 && deltaObjects == 0))
            {
                return;
            }
            try
            {
                // With T as object, PostAsync returns null on any failure instead of throwing, so
                // this reporting never faults the caller through the request itself.
                await PostAsync<object>(new { userId, deltaBytes, deltaObjects }, "/storageUsage/delta");
            }
            catch (Exception ex)
            {
                SelrivoDebugger.Instance.LogError("Falha ao reportar consumo de espaco de " + userId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Serializes any body with System.Text.Json, so dynamic data is written from its runtime
        /// type.
        /// </summary>
        private async Task<T> PostAsync<T>(object body, string route)
        {
            var jsonBody = System.Text.Json.JsonSerializer.Serialize(body);
            StringContent data = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return await PostAsync<T>(data, route);
        }

        /// <summary>
        /// Avisa o servidor de que a capa indicada terminou.
        /// </summary>
        public async Task NotifyCoverFinishedAsync(string methodName, string coverKey)
        {
            // Goes through PostTypedAsync, so login and HTTP failures reach the caller, unlike the
            // object-typed PostAsync.
            await PostTypedAsync<object>(new { methodName, coverKey }, "/covers/finished");
        }

        /// <summary>
        /// Deserializes the response with Newtonsoft into T, unlike PostAsync, which converts only
        /// by fixed type branches.
        /// </summary>
        private async Task<T> PostTypedAsync<T>(object body, string route)
        {
            var data = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (string.IsNullOrEmpty(_token))
            {
                var login = await Login();
                if (!login.Success) throw new Exception($"Login falhou: {login.Message}");
            }
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            var response = await _http.PostAsync(SelrivoEnvironment.WebApiAddress + route, data);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Logs in if needed, posts, and converts the body by T: int and bool are parsed from the
        /// raw text (42 gives 42, true gives true); object skips the body; any other T is cast from
        /// the JSonUtil dictionary. Errors are wrapped with the route, except when T is object,
        /// which returns null.
        /// </summary>
        private async Task<T> PostAsync<T>(StringContent data, String route)
        {
            try
            {
                if (string.IsNullOrEmpty(_token))
                {
                    var login = await Login();

                    if (!login.Success)
                    {
                        throw new Exception($"Login falhou: {login.Message}");
                    }
                }

                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                var response = await _http.PostAsync(SelrivoEnvironment.WebApiAddress + route, data);
                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();

                if (typeof(T) == typeof(int))
                {
                    return (T)(object)int.Parse(content);
                }
                if (typeof(T) == typeof(bool))
                {
                    return (T)(object)bool.Parse(content);
                }
                if (typeof(T) == typeof(object))
                {
                    // Sem valor de retorno: o corpo nao e desserializado.
                    return (T)(object)null;
                }

                // For T types that the dictionary cannot be cast to, this throws, and the catch
                // below rethrows it wrapped.
                return (T)(IDictionary<string, dynamic>)JSonUtil.DeserializeData(content);
            }
            catch (Exception ex)
            {
                // Object-typed calls are fire-and-report: a failed login or HTTP error is turned
                // into null here.
                if (typeof(T) == typeof(object))
                {
                    return (T)(object)null;
                }
                throw new Exception($"Falha em POST {route}: {ex.Message}", ex);
            }
        }

        private async Task<List<IDictionary<string, dynamic>>> PostCollectionAsync(MongoBody body, String route)
        {
            try
            {
                if (string.IsNullOrEmpty(_token))
                {
                    var login = await Login();

                    if (!login.Success)
                    {
                        throw new Exception($"Login falhou: {login.Message}");
                    }
                }

                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                var jsonBody = System.Text.Json.JsonSerializer.Serialize(body);
                StringContent data = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(SelrivoEnvironment.WebApiAddress + route, data);

                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();

                // The body must be a JSON array; JSonUtil then has to yield an object array whose
                // elements are dictionaries, or the casts throw.
                object documentsList = JsonConvert.DeserializeObject(content) as JArray;

                return (((Object[])JSonUtil.DeserializeData(documentsList)).Cast<IDictionary<string, dynamic>>()).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Task<ServerConfiguration> OnLineUpdate(MachineOnLine status)
        {
            // Errors propagate to the caller, since PostTypedAsync does not catch them.
            return PostTypedAsync<ServerConfiguration>(status, "/machines/OnLineUpdate");
        }
        public async Task<byte[]> DownloadTransferFile(String fileName)
        { 
            // fileName is appended to the route without escaping, unlike the storage routes, which
            // escape their path.
            var route = "/SolutionBet/downloadTransfer/"+ fileName;
            try
            {
                if (string.IsNullOrEmpty(_token))
                {
                    var login = await Login();

                    if (!login.Success)
                    {
                        throw new Exception($"Login falhou: {login.Message}");
                    }
                }


                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                // GetByteArrayAsync throws on a non-success status.
                return await _http.GetByteArrayAsync(SelrivoEnvironment.WebApiAddress + route);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // ---- Operações de armazenamento ----

        private async Task EnsureAuthenticatedAsync()
        {
            // Shared login step for the storage calls: it logs in only when no token is held and
            // then copies the current token into the _http header.
            if (string.IsNullOrEmpty(_token))
            {
                var login = await Login();
                if (!login.Success)
                {
                    throw new Exception($"Login falhou: {login.Message}");
                }
            }
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        /// <summary>
        /// The path is URL-escaped into the query, and its last segment becomes the multipart file
        /// name. A refused upload throws HttpRequestException carrying the status code and response
        /// body.
        /// </summary>
        public async Task UploadStorageObject(string path, string contentType, System.IO.Stream stream)
        {
            await EnsureAuthenticatedAsync();
            var route = SelrivoEnvironment.WebApiAddress + "/storage/upload?path=" + Uri.EscapeDataString(path);
            using (var formData = new MultipartFormDataContent())
            {
                var content = new StreamContent(stream);
                content.Headers.Add("Content-Type", contentType);
                formData.Add(content, "asset", System.IO.Path.GetFileName(path));
                var response = await _http.PostAsync(route, formData);
                if (!response.IsSuccessStatusCode)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    throw new System.Net.Http.HttpRequestException($"Envio de {path} recusado: {(int)response.StatusCode} {message}");
                }
            }
        }

        public async Task<byte[]> DownloadStorageObject(string path)
        {
            await EnsureAuthenticatedAsync();
            var route = SelrivoEnvironment.WebApiAddress + "/storage/download?path=" + Uri.EscapeDataString(path);
            var response = await _http.GetAsync(route);
            // A 404 becomes FileNotFoundException so callers can tell a missing object from other
            // HTTP failures.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new System.IO.FileNotFoundException("No such object: " + path, path);
            }
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        public async Task RemoveStorageObject(string path)
        {
            await EnsureAuthenticatedAsync();
            var route = SelrivoEnvironment.WebApiAddress + "/storage/remove?path=" + Uri.EscapeDataString(path);
            var response = await _http.DeleteAsync(route);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Compares the license expiration with local now. Example: expired 200 days ago gives 200
        /// &gt; 150, so true; expired 100 days ago or expiring in the future gives false. Any
        /// error, such as a failed login, a bad status or a parse failure, also gives false.
        /// </summary>
        public async Task<bool> IsUserGhost(string userId)
        {
            try
            {
                if (string.IsNullOrEmpty(_token))
                {
                    var login = await Login();

                    if (!login.Success)
                    {
                        throw new Exception($"Login falhou: {login.Message}");
                    }
                }

                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                var response = await _http.GetAsync(SelrivoEnvironment.WebApiAddress + "/ore/licenseByUser/" + userId);

                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();

                var license = JsonConvert.DeserializeObject<LanlaRiaLicense>(content);

                if((DateTime.Now - license.Expiration).TotalDays > 150)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
         
        }

        /// <summary>
        /// Same request as GetItemsFromFile, except that it does not check the connection state and
        /// it disposes and re-registers the reply handler on every call. The try only catches
        /// exceptions thrown synchronously by InvokeAsync.
        /// </summary>
        public IList<BetItem> GetItemsFromFile_antesdaIA(String machineId, String lottolocoId, String lotteryId, String id, String solutionFileName, Int32 pageIndex, Int32 pageLen, Int32 skip)
        {
            if (pageLen > 50) throw new Exception("O tamanho máximo da página de dados é 50");
            _betItems = null;

            if (String.IsNullOrEmpty(machineId)) machineId = "ServerMain";

            _resetEvent.Reset();
            if (_callbackGetBetItemsHandler != null)
            {
                _callbackGetBetItemsHandler.Dispose();
                _callbackGetBetItemsHandler = null;
            }

            _callbackGetBetItemsHandler = Connection.On<object[]>("CallbackGetBetItemsFromFile",
                (items) =>
                {
                    _betItems = items.Select(item => JsonConvert.DeserializeObject<BetItem>(item.ToString())).ToList();
                    _resetEvent.Set();
                });
            try
            {
                Connection.InvokeAsync("GetBetItemsFromFile", machineId, lottolocoId, lotteryId, id, solutionFileName, pageIndex, pageLen, skip);
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                System.Console.WriteLine("Erro na chamada SignalR para WebAPI: " + ex.Message);
            }
            if (!_resetEvent.WaitOne(TimeSpan.FromSeconds(10)))
            {
                _betItems = null;
            }

            return _betItems;
        }

        /// <summary>
        /// Stored for Login only; an existing _token is kept, so the new user takes effect after
        /// InvalidateToken or once the token is empty.
        /// </summary>
        public void DefineUser(string defaultEmail, string defaultEmailPassword)
        {
            _user = defaultEmail;
            _password = defaultEmailPassword;
        }

        private const string StorageRoute = "/storage";
        /// <summary>
        /// Set by Start and cleared when its connect task ends, so repeated Start calls during
        /// retries are ignored.
        /// </summary>
        private bool _starting;
        /// <summary>
        /// True while _token holds a machine server token rather than the user token; cleared by
        /// InvalidateToken and at the start of each credential login.
        /// </summary>
        private bool _hasServerToken;
        private bool _signalRStarted = false;
        private string _user;
        private string _password;
    }
}
