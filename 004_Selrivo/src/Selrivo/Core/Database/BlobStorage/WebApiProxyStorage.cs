/*
 * Forwards blob operations as HTTP calls to a WebApi's /api/storage routes, passing the object
 * path as an escaped query parameter. Each call goes through Send, which first makes sure a bearer
 * token exists and sends once. On a 401, Send drops the token, obtains a new one and sends a
 * freshly built request a single time. The token comes either from a supplied provider delegate
 * or, with the user/password constructor, from posting credentials to ApplicationUser/login.
 * _loginLock lets only one thread fetch it at a time, and every call blocks until its response
 * arrives.
 */
using Selrivo.Core.DatabaseInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivo.Core.Database.BlobStorage
{
    /// <summary>
    /// Armazenamento que delega a gravacao para a API da aplicacao (rota /api/storage),
    /// usado pelos clientes. Dessa forma nenhum cliente precisa do
    /// acesso direto (chave, credenciais do GCS, caminho da pasta...); eles apenas informam
    /// o endereco da WebApi e a propria WebApi aplica o armazenamento configurado em
    /// RenviTiaConfig:BlobStorage. Login com reauth a cada 401.
    /// </summary>
    public class WebApiProxyStorage : IStorage, IDisposable
    {
        private readonly string _apiAddress;
        private readonly string _userName;
        private readonly string _password;
        /// <summary>
        /// One HttpClient per instance, released in Dispose.
        /// </summary>
        readonly HttpClient _http = new HttpClient();
        readonly SemaphoreSlim _loginLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cached bearer token; null means the next call must fetch one first.
        /// </summary>
        private string _token;
        private readonly Func<Task<string>> _tokenProvider;
        private readonly Action _tokenInvalidator;

        /// <summary>
        /// Usa o token gerenciado pela aplicacao (sessao WebApiConnection).
        /// tokenProvider obtem (logando se preciso) e tokenInvalidator descarta o token
        /// quando a WebApi recusa (401).
        /// </summary>
        public WebApiProxyStorage(string apiAddress, Func<Task<string>> tokenProvider, Action tokenInvalidator)
        {
            if (string.IsNullOrWhiteSpace(apiAddress))
            {
                throw new ArgumentException("ApiAddress do WebApiProxy nao configurado.", nameof(apiAddress));
            }

            _apiAddress = apiAddress.TrimEnd('/');
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            // The invalidator is optional and is only called after a 401.
            _tokenInvalidator = tokenInvalidator;
        }

        /// <summary>
        /// Storage proprio, com login em ApplicationUser/login a cada (re)lookup do token.
        /// </summary>
        public WebApiProxyStorage(string apiAddress, string userName, string password)
        {
            if (string.IsNullOrWhiteSpace(apiAddress))
            {
                throw new ArgumentException("ApiAddress do WebApiProxy nao configurado.", nameof(apiAddress));
            }

            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Usuario/senha do WebApiProxy nao configurados.", nameof(userName));
            }

            _apiAddress = apiAddress.TrimEnd('/');
            _userName = userName;
            _password = password;
        }

        public void UploadObject(string filename, string contentType, Stream stream)
        {
            // A filename "bets/a b.txt" is sent as path=bets%2Fa%20b.txt.
            var route = $"{_apiAddress}/api/storage/upload?path={Uri.EscapeDataString(filename)}";
            // The request is built in a factory because a sent HttpRequestMessage cannot be sent
            // again. A retry after 401 calls the factory again, and the seek inside it rewinds the
            // stream so the retry carries the whole content.
            using (var response = Send(() =>
            {
                if (stream.CanSeek)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }

                var content = new MultipartFormDataContent();
                var fileContent = new StreamContent(stream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                // The form field is "asset" and carries only the last path segment as its file
                // name; the full path travels in the query string.
                content.Add(fileContent, "asset", Path.GetFileName(filename));

                return new HttpRequestMessage(HttpMethod.Post, route) { Content = content };
            }))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        public void DownloadObject(string path, Stream file)
        {
            var route = $"{_apiAddress}/api/storage/download?path={Uri.EscapeDataString(path)}";
            using (var response = Send(() => new HttpRequestMessage(HttpMethod.Get, route)))
            {
                // A 404 becomes FileNotFoundException before EnsureSuccessStatusCode, matching the
                // other stores; other failure codes raise HttpRequestException.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new FileNotFoundException("No such object: " + path, path);
                }

                response.EnsureSuccessStatusCode();
                using (var stream = response.Content.ReadAsStream())
                {
                    stream.CopyTo(file);
                }
            }
        }

        public void RemoveObject(string path)
        {
            var route = $"{_apiAddress}/api/storage/remove?path={Uri.EscapeDataString(path)}";
            using (var response = Send(() => new HttpRequestMessage(HttpMethod.Delete, route)))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Envia a requisicao com o token atual; se a WebApi recusar (token expirado/invalido),
        /// descarta o token, loga de novo e tenta mais uma vez.
        /// </summary>
        private HttpResponseMessage Send(Func<HttpRequestMessage> requestFactory)
        {
            EnsureLoggedIn();

            using (var request = requestFactory())
            {
                var response = SendOnce(request);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    response.Dispose();
                    // Both the local token and the shared session token are discarded, so the
                    // provider does not hand back the token that was just refused.
                    _token = null;
                    _tokenInvalidator?.Invoke();
                    EnsureLoggedIn();

                    using (var retry = requestFactory())
                    {
                        // A second 401 is returned as is, and the caller's EnsureSuccessStatusCode
                        // turns it into an exception.
                        response = SendOnce(retry);
                    }
                }

                // The request is disposed here; the caller owns and must dispose the response.
                return response;
            }
        }

        private HttpResponseMessage SendOnce(HttpRequestMessage request)
        {
            // The header is set on every attempt, so a retry carries the token fetched after the
            // 401.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return _http.Send(request);
        }

        private void EnsureLoggedIn()
        {
            // Double-checked: the unlocked test skips the lock on the common path, and the test
            // repeated inside the lock stops a waiting thread from logging in again after another
            // thread already has.
            if (_token != null) { return; }
            _loginLock.Wait();
            try
            {
                if (_token != null) { return; }

                if (_tokenProvider != null)
                {
                    // Blocks on the asynchronous provider, because every storage call here is
                    // synchronous.
                    _token = _tokenProvider().GetAwaiter().GetResult();
                    return;
                }

                var loginUrl = $"{_apiAddress}/ApplicationUser/login";
                using (var request = new HttpRequestMessage(HttpMethod.Post, loginUrl))
                {
                    var json = JsonConvert.SerializeObject(new { UserName = _userName, Password = _password });
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (var response = _http.Send(request))
                    {
                        // The body is parsed whatever the status code; a missing accessToken
                        // raises an exception with the server's "message" when present.
                        var obj = JObject.Parse(ReadAsString(response));
                        var accessToken = obj.Value<string>("accessToken");
                        if (string.IsNullOrEmpty(accessToken))
                        {
                            var message = obj.Value<string>("message") ?? "Login do WebApiProxy falhou.";
                            throw new InvalidOperationException($"Nao foi possivel autenticar no WebApi: {message}");
                        }

                        _token = accessToken;
                    }
                }
            }
            finally
            {
                _loginLock.Release();
            }
        }

        private static string ReadAsString(HttpResponseMessage response)
        {
            using (var reader = new StreamReader(response.Content.ReadAsStream()))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            _http.Dispose();
            _loginLock.Dispose();
        }
    }
}
