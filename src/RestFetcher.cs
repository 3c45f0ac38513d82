/*
 * Sends JSON requests to the controller over one HttpClient and turns replies into objects or
 * typed exceptions. Connect must run before Fetch or UploadAsync, because SendAsync dereferences
 * _client. Fetch and UploadAsync both go through SendAsync, which applies the per-request timeout,
 * the Authorization header and the mapping from status codes to exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class RestFetcher(string baseUrl) : IRestFetcher
    {
        private static readonly TimeSpan BaseTimeout = TimeSpan.FromSeconds(30);
        private HttpClient? _client;

        public void Connect()
        {
            // The client's own timeout is disabled, so the per-request token in SendAsync, base
            // time plus extra seconds, is the only limit.
            _client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = Timeout.InfiniteTimeSpan };
        }

        public void ResetConnection()
        {
            _client?.Dispose();
            Connect();
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new()
        {
            // location has the form "METHOD:path" and is split at the first colon. For example,
            // "POST:/authentication/" sends a POST to /authentication/ relative to the base URL.
            // Without a colon, the index is -1 and the slice throws.
            var separator = location.IndexOf(':');
            var request = new HttpRequestMessage(new HttpMethod(location[..separator]), location[(separator + 1)..]);
            if (data != null)
            {
                // Serializing by the runtime type sends subclass fields as well, for example State
                // when a RadiusOtpContract is passed as an OtpContract.
                request.Content = JsonContent.Create(data, data.GetType(), options: JsonSerializerOptions.Web);
            }
            var body = SendAsync(request, header, extraTimeout).GetAwaiter().GetResult();
            // An empty body, or a body that is JSON null, yields new TOut() instead of null.
            return body.Length == 0 ? new TOut() : JsonSerializer.Deserialize<TOut>(body, JsonSerializerOptions.Web) ?? new TOut();
        }

        public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, location)
            {
                Content = new ByteArrayContent(await File.ReadAllBytesAsync(filePath).ConfigureAwait(false))
            };
            await SendAsync(request, header, 0).ConfigureAwait(false);
        }

        private async Task<string> SendAsync(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
        {
            if (header != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", header.Value.Authorization);
            }
            Log.Trace($"{request.Method} {request.RequestUri}");
            // For example, an extraTimeout of 30 gives a 60-second limit that covers both the send
            // and the body read.
            using var timeout = new CancellationTokenSource(BaseTimeout + TimeSpan.FromSeconds(extraTimeout));
            HttpResponseMessage response;
            string body;
            try
            {
                response = await _client!.SendAsync(request, timeout.Token).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Network failures and cancellation, including this timeout, are rethrown as
                // IOException naming the request.
                throw new IOException($"{request.Method} {request.RequestUri} failed: {ex.Message}", ex);
            }
            if (response.IsSuccessStatusCode)
            {
                return body;
            }
            // The body is read before the status check, so error responses keep it in the message
            // and the exception. 404, 405 and 406 get their own exception types; any other failure
            // becomes HttpException.
            var message = $"{request.Method} {request.RequestUri}: {(int)response.StatusCode} {response.ReasonPhrase} {body}";
            throw response.StatusCode switch
            {
                HttpStatusCode.NotFound => new HttpNotFoundException(message, body),
                HttpStatusCode.MethodNotAllowed => new HttpNotAllowedException(message, body),
                HttpStatusCode.NotAcceptable => new HttpNotAcceptableException(message, body),
                _ => new HttpException(message, body),
            };
        }
    }
}
