/*
 * Pipeline stage for WebApiConnection: it passes each request through and, on a 401, refreshes the
 * bearer token and resends a rebuilt copy of the request.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Selrivo.Core.Database.WebDbCast
{
    /// <summary>
    /// Numa resposta 401, descarta o token, faz login de novo e reenvia a requisição uma vez.
    /// </summary>
    public class ReloginHandler : DelegatingHandler
    {
        private readonly WebApiConnection _connection;

        public ReloginHandler(WebApiConnection connection) : base(new HttpClientHandler())
        {
            _connection = connection;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is buffered before the first send, because a request message cannot be sent
            // twice and its content may no longer be readable afterwards.
            var content = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken);
            var response = await base.SendAsync(request, cancellationToken);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
                return response;

            _connection.InvalidateToken();
            var token = await _connection.GetTokenAsync();
            // Only the method, URI, body bytes and content headers are carried over, and the
            // Authorization header is set to the fresh token.
            var retry = new HttpRequestMessage(request.Method, request.RequestUri);
            if (content != null)
            {
                retry.Content = new ByteArrayContent(content);
                foreach (var header in request.Content.Headers)
                    retry.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The 401 response is disposed before the retry; if the retry also gets a 401, that
            // response goes to the caller with no further login.
            response.Dispose();
            return await base.SendAsync(retry, cancellationToken);
        }
    }
}
