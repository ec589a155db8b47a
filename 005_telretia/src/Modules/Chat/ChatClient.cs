/*
 * Posts a chat message and session id as JSON to a configured endpoint with a bearer token, and
 * turns the reply into plain text. The HttpClient is created once per instance with a five-minute
 * timeout. Unless a handler is passed in, it follows no redirects and sends no cookies. SendAsync
 * checks that chat is enabled and the credentials are valid, posts the request, and turns a
 * non-success status into ChatHttpException. ParseResponse and ExtractText then reduce the body to
 * one string.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace telretia.Modules.Chat
{
    internal sealed class ChatClient : IDisposable
    {
        private readonly HttpClient _http;

        internal ChatClient(HttpMessageHandler handler = null)
        {
            HttpMessageHandler messageHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            _http = new HttpClient(messageHandler) { Timeout = TimeSpan.FromMinutes(5) };
        }

        internal static bool IsValidUrl(string value)
            => Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
               && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
               && string.IsNullOrEmpty(uri.UserInfo)
               && string.IsNullOrEmpty(uri.Fragment);

        internal async Task<string> SendAsync(ChatCredentials credentials, string message, string sessionId,
            CancellationToken cancellationToken)
        {
            // A disabled context is reported the same way as a user cancel.
            if (!ChatRevitContext.IsEnabled)
                throw new OperationCanceledException();
            if (!IsValidUrl(credentials.Url) || string.IsNullOrWhiteSpace(credentials.Bearer))
                throw new InvalidOperationException("Chat credentials are incomplete.");

            using var request = new HttpRequestMessage(HttpMethod.Post, credentials.Url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Bearer);
            // The body has the shape {"message": ..., "sessionId": ...}.
            request.Content = new StringContent(JsonConvert.SerializeObject(new { message, sessionId }),
                Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new ChatHttpException((int)response.StatusCode);

            // ReadAsStringAsync takes no token here, so cancellation is checked again after the
            // body is read.
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return ParseResponse(body, response.Content.Headers.ContentType?.MediaType);
        }

        /// <summary>
        /// Bodies that neither declare a JSON media type nor start with {, [ or a quote are
        /// returned unchanged. For example, "{\"output\":\"Hi\"}" yields "Hi". Invalid JSON is
        /// returned raw unless the content type claimed JSON, in which case it throws. Empty or
        /// whitespace bodies always throw.
        /// </summary>
        internal static string ParseResponse(string body, string mediaType)
        {
            if (string.IsNullOrWhiteSpace(body))
                throw new InvalidDataException("The chat response was empty.");

            string trimmed = body.Trim();
            bool jsonContentType = mediaType?.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!jsonContentType && !trimmed.StartsWith("{") && !trimmed.StartsWith("[") && !trimmed.StartsWith("\""))
                return body;

            JToken token;
            try { token = JToken.Parse(trimmed); }
            catch (JsonException) when (!jsonContentType) { return body; }
            catch (JsonException) { throw new InvalidDataException("The chat response was not valid JSON."); }

            string value = ExtractText(token);
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidDataException("The chat response did not contain a supported text field.");
            return value;
        }

        /// <summary>
        /// Accepts a JSON string, or an array with exactly one element (handled recursively). For
        /// an object, it takes the first non-blank string among output, text, message and response.
        /// Anything else gives null, which ParseResponse reports as unsupported.
        /// </summary>
        private static string ExtractText(JToken token)
        {
            if (token.Type == JTokenType.String)
                return token.Value<string>();

            if (token is JArray array)
                return array.Count == 1 ? ExtractText(array[0]) : null;

            if (token is JObject obj)
            {
                foreach (string key in new[] { "output", "text", "message", "response" })
                {
                    if (obj[key]?.Type == JTokenType.String && !string.IsNullOrWhiteSpace(obj[key].Value<string>()))
                        return obj[key].Value<string>();
                }
            }

            return null;
        }

        public void Dispose() => _http.Dispose();
    }

    /// <summary>
    /// Carries the numeric HTTP status so callers can react to specific codes.
    /// </summary>
    internal sealed class ChatHttpException : Exception
    {
        internal int StatusCode { get; }
        internal ChatHttpException(int statusCode) : base("The chat endpoint returned an unsuccessful HTTP status.")
            => StatusCode = statusCode;
    }
}
