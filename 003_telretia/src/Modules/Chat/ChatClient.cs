/*
 * Posts a JSON body holding the message and session id to the configured URL with a bearer header,
 * and returns the reply text. SendAsync requires chat to be enabled and the credentials to pass
 * IsValidUrl, throws ChatHttpException with the status code on an unsuccessful response, and
 * passes the body and media type to ParseResponse. ParseResponse returns plain text as it is and
 * otherwise pulls one string out of the JSON through ExtractText. A single HttpClient serves the
 * instance until Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;

namespace telretia.Modules.Chat
{
    internal sealed class ChatClient : IDisposable
    {
        private readonly HttpClient _http;

        internal ChatClient(HttpMessageHandler handler = null)
        {
            // With redirects off, a 3xx reply is returned as it is and fails the success check in
            // SendAsync.
            var effective = handler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            };
            // Allows up to five minutes per request.
            _http = new HttpClient(effective)
            {
                Timeout = TimeSpan.FromMinutes(5),
            };
        }

        // HTTPS always; HTTP only to a loopback address, and never userinfo or
        // a fragment.
        internal static bool IsValidUrl(string value)
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps
                    || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                && string.IsNullOrEmpty(uri.UserInfo)
                && string.IsNullOrEmpty(uri.Fragment))
            {
                return true;
            }
            return false;
        }

        internal async Task<string> SendAsync(
            ChatCredentials credentials,
            string message,
            string sessionId,
            CancellationToken cancellationToken)
        {
            // A disabled context surfaces as cancellation, so callers can handle it on the same
            // path as a cancelled token.
            if (!ChatRevitContext.IsEnabled)
                throw new OperationCanceledException();
            if (!IsValidUrl(credentials.Url) || string.IsNullOrWhiteSpace(credentials.Bearer))
                throw new InvalidOperationException("Chat credentials are incomplete.");

            using var request = new HttpRequestMessage(HttpMethod.Post, credentials.Url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Bearer);
            request.Content = new StringContent(
                JsonConvert.SerializeObject(new
                {
                    message,
                    sessionId,
                }),
                Encoding.UTF8,
                "application/json");

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new ChatHttpException((int)response.StatusCode);

            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Checked after the read because ReadAsStringAsync is called without the token.
            cancellationToken.ThrowIfCancellationRequested();
            return ParseResponse(body, response.Content.Headers.ContentType?.MediaType);
        }

        /// <summary>
        /// Empty bodies throw. A body is treated as JSON when the media type contains "json" or the
        /// trimmed text starts with {, [ or a quote; otherwise it is returned untrimmed. A parse
        /// failure returns the raw body unless the media type claims JSON, in which case it throws;
        /// for example, text/plain "{oops" comes back unchanged.
        /// </summary>
        internal static string ParseResponse(string body, string mediaType)
        {
            if (string.IsNullOrWhiteSpace(body))
                throw new InvalidDataException("The chat response was empty.");

            var trimmed = body.Trim();
            var isJsonMediaType = mediaType?.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
            var looksLikeJson = trimmed.StartsWith("{", StringComparison.Ordinal)
                || trimmed.StartsWith("[", StringComparison.Ordinal)
                || trimmed.StartsWith("\"", StringComparison.Ordinal);
            if (!isJsonMediaType && !looksLikeJson)
                return body;

            JToken token;
            try
            {
                token = JToken.Parse(trimmed);
            }
            catch (JsonException)
            {
                if (!isJsonMediaType)
                    return body;
                throw new InvalidDataException("The chat response was not valid JSON.");
            }

            var text = ExtractText(token);
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException("The chat response did not contain a supported text field.");
            return text;
        }

        /// <summary>
        /// A string token is returned itself, and a one-element array is searched recursively. On
        /// an object the keys output, text, message and response are tried in order, and the first
        /// non-blank string wins; for example, {"text":"","message":"hi"} gives "hi". Anything else
        /// yields null, which makes ParseResponse throw.
        /// </summary>
        private static string ExtractText(JToken token)
        {
            if (token.Type == JTokenType.String)
                return token.Value<string>();
            if (token is JArray array)
                return array.Count == 1 ? ExtractText(array[0]) : null;
            if (token is JObject obj)
            {
                foreach (var key in new[] { "output", "text", "message", "response" })
                    if (obj[key]?.Type == JTokenType.String
                        && !string.IsNullOrWhiteSpace(obj[key].Value<string>()))
                        return obj[key].Value<string>();
            }
            return null;
        }

        public void Dispose() => _http.Dispose();
    }

    /// <summary>
    /// Carries only the numeric status code; the message is the same for every status.
    /// </summary>
    internal sealed class ChatHttpException(int statusCode) : Exception("The chat endpoint returned an unsuccessful HTTP status.")
    {
        internal int StatusCode { get; } = statusCode;
    }
}
