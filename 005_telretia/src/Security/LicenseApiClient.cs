/*
 * Sends JSON POST requests to the licensing server and turns each reply into a
 * ServerResponseBase-derived object instead of throwing on HTTP error statuses. Every call builds
 * the URI with BuildEndpointUri and the body with SerializeRequestBody, which stamps app_version.
 * It then adds either an HMAC signature over method, route, time, nonce and body hash, or a bearer
 * token, and sends under a linked timeout token to SendAsync and ParseResponse. The download path
 * streams a binary reply to a new file, and the bug-report path attaches a log file read fully
 * into memory. One HttpClient is shared by all calls of an instance and released by Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;

namespace telretia.Security
{
    internal sealed class LicenseApiClient : IDisposable
    {
        /// <summary>
        /// Shared by request serialization and response parsing: null properties are left out of
        /// sent JSON, and unknown fields in replies are ignored instead of failing.
        /// </summary>
        private static readonly JsonSerializerSettings s_jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Supplies the base Url, the X-Client-Key value and the Secret that keys every HMAC
        /// signature.
        /// </summary>
        private readonly SecretService.CredsDto _creds;
        /// <summary>
        /// Default time limit for a call when no timeout is passed; the HttpClient itself never
        /// times out, so limits come only through CreateLinkedTimeoutCts.
        /// </summary>
        private readonly TimeSpan _timeout;

        internal LicenseApiClient(SecretService.CredsDto creds, TimeSpan timeout)
        {
            _creds = creds ?? throw new ArgumentNullException(nameof(creds));
            _timeout = timeout;
            // Created once per instance and reused by every request.
            _httpClient = CreateHttpClient();
        }

        /// <summary>
        /// HTTP error statuses come back as a response object with HttpStatusCode set, while
        /// network failures, cancellation and timeouts surface as exceptions from HttpClient.
        /// </summary>
        internal async Task<TResponse> PostHmacAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken ct,
            TimeSpan? timeout = null) where TResponse : ServerResponseBase, new()
        {
            var uri = BuildEndpointUri(endpoint);
            // Serialized once and reused, because the hash in the signature must match the exact
            // body that is sent.
            var body = SerializeRequestBody(request);
            // UTC time to the second; the same value is signed and sent as X-Timestamp.
            var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // A fresh GUID for each call, so no two requests share a nonce.
            var nonce = Guid.NewGuid().ToString("D");
            // Only the path is signed, without host or query, and with a leading /wp-json removed.
            var signedRoute = BuildSignedRoute(uri);
            var bodyHash = LicenseCrypto.ComputeSha256Hex(body);
            // The signed text is five lines joined by newlines: POST, the route, the timestamp,
            // the nonce and the SHA-256 hex of the body, keyed with the secret and encoded as
            // Base64.
            var signature = LicenseCrypto.ComputeHmacSha256Base64(
                string.Join("\n", "POST", signedRoute, now, nonce, bodyHash),
                _creds.Secret);

            using (var message = new HttpRequestMessage(HttpMethod.Post, uri))
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var cts = CreateLinkedTimeoutCts(ct, timeout))
            {
                message.Content = content;
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // These headers carry the exact values that went into the signature.
                message.Headers.Add("X-Client-Key", _creds.ApiKey);
                message.Headers.Add("X-Timestamp", now);
                message.Headers.Add("X-Nonce", nonce);
                message.Headers.Add("X-Signature", signature);

                return await SendAsync<TResponse>(message, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Signs like PostHmacAsync but expects a file: a JSON reply is read as a server message,
        /// and any other successful reply is streamed into targetDirectory. It always uses the
        /// constructor's default timeout.
        /// </summary>
        internal async Task<FileDownloadResponse> PostHmacDownloadAsync<TRequest>(string endpoint, TRequest request,
            string targetDirectory, string fallbackFileName, CancellationToken ct)
        {
            var uri = BuildEndpointUri(endpoint);
            var body = SerializeRequestBody(request);
            var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var nonce = Guid.NewGuid().ToString("D");
            var signedRoute = BuildSignedRoute(uri);
            var bodyHash = LicenseCrypto.ComputeSha256Hex(body);
            var signature = LicenseCrypto.ComputeHmacSha256Base64(
                string.Join("\n", "POST", signedRoute, now, nonce, bodyHash),
                _creds.Secret);

            using (var message = new HttpRequestMessage(HttpMethod.Post, uri))
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var cts = CreateLinkedTimeoutCts(ct))
            {
                message.Content = content;
                // Both types are accepted because the server may answer with the file or with a
                // JSON message.
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                message.Headers.Add("X-Client-Key", _creds.ApiKey);
                message.Headers.Add("X-Timestamp", now);
                message.Headers.Add("X-Nonce", nonce);
                message.Headers.Add("X-Signature", signature);

                // ResponseHeadersRead returns once the headers arrive, so the installer is
                // streamed to disk below instead of being buffered in memory.
                using (var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                using (cts.Token.Register(response.Dispose))
                {
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                    // A JSON body is treated as a server message whatever the status code, for
                    // example a 200 with success false or a 403 with an error code. Nothing is
                    // written to disk in that case.
                    if (IsJsonContentType(contentType))
                    {
                        var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var result = ParseResponse<FileDownloadResponse>(errorBody);
                        result.HttpStatusCode = (int)response.StatusCode;
                        result.ContentType = contentType;
                        result.ContentLength = response.Content.Headers.ContentLength;
                        return result;
                    }

                    // Reached only for non-JSON bodies; an error status here has no message to
                    // parse, so a fixed download_failed result is built.
                    if (!response.IsSuccessStatusCode)
                    {
                        telretia.Core.Logger.Write(string.Format(CultureInfo.InvariantCulture,
                            "Download failed with non JSON response. HTTP {0}, Content-Type: {1}.",
                            (int)response.StatusCode,
                            contentType), LogLevel.Warning);

                        return new FileDownloadResponse
                        {
                            Success = false,
                            Code = "download_failed",
                            Message = "The license server returned a failed download response.",
                            HttpStatusCode = (int)response.StatusCode,
                            ContentType = contentType,
                            ContentLength = response.Content.Headers.ContentLength
                        };
                    }

                    Directory.CreateDirectory(targetDirectory);
                    var fileName = GetDownloadFileName(response, fallbackFileName);
                    // An earlier download is never overwritten; a numbered name is chosen instead.
                    var filePath = GetUniqueFilePath(targetDirectory, fileName);

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        await source.CopyToAsync(target, 81920, cts.Token).ConfigureAwait(false);
                    }

                    telretia.Core.Logger.Write("Installer download completed: " + filePath, LogLevel.Info, nameof(PostHmacDownloadAsync));

                    // FilePath is set only on this success path.
                    return new FileDownloadResponse
                    {
                        Success = true,
                        Code = "download_completed",
                        Message = "The installer was downloaded successfully.",
                        HttpStatusCode = (int)response.StatusCode,
                        FilePath = filePath,
                        ContentType = contentType,
                        ContentLength = response.Content.Headers.ContentLength
                    };
                }
            }
        }

        /// <summary>
        /// Reduces a request URI to the route that goes into the signature: the path /wp-json/x/y
        /// becomes /x/y, and a bare /wp-json becomes /. The prefix test ignores case.
        /// </summary>
        private static string BuildSignedRoute(Uri uri)
        {
            var route = uri.AbsolutePath ?? string.Empty;
            if (route.StartsWith("/wp-json", StringComparison.OrdinalIgnoreCase))
            {
                route = route.Substring("/wp-json".Length);
            }

            return string.IsNullOrWhiteSpace(route) ? "/" : route;
        }

        /// <summary>
        /// Sends an Authorization: Bearer header instead of the HMAC headers and sets no Accept
        /// header; the reply is handled by SendAsync like the signed calls.
        /// </summary>
        internal async Task<TResponse> PostBearerAsync<TRequest, TResponse>(string endpoint, TRequest request,
            string bearerToken, CancellationToken ct, TimeSpan? timeout = null) where TResponse : ServerResponseBase, new()
        {
            var uri = BuildEndpointUri(endpoint);
            var body = SerializeRequestBody(request);

            using (var message = new HttpRequestMessage(HttpMethod.Post, uri))
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var cts = CreateLinkedTimeoutCts(ct, timeout))
            {
                message.Content = content;
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                return await SendAsync<TResponse>(message, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Posts multipart form data: the JSON request goes in a "payload" part and, when
        /// logFilePath is given, the log file goes in a "log_file" part.
        /// </summary>
        internal async Task<TResponse> PostMultipartHmacAsync<TRequest, TResponse>(string endpoint, TRequest request,
            string logFilePath, CancellationToken ct) where TResponse : ServerResponseBase, new()
        {
            var uri = BuildEndpointUri(endpoint);
            var payloadJson = SerializeRequestBody(request);
            // The signed route is this fixed path, not one derived from endpoint through
            // BuildSignedRoute.
            var signedPath = "/aals/v1/bugreport";
            // Hash of the UTF-8 bytes of the payload JSON, computed with this class's own helper.
            var payloadSha256 = ComputeSha256Hex(Encoding.UTF8.GetBytes(payloadJson));
            byte[] logFileBytes = null;
            if (!string.IsNullOrWhiteSpace(logFilePath))
            {
                ct.ThrowIfCancellationRequested();
                // Flushing first puts buffered log entries into the file before it is read; the
                // checks around it stop early if the caller cancelled during the flush.
                await Logger.FlushAsync().ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();

                // ReadWrite sharing lets the file be opened while another writer still holds it
                // open.
                using (var source = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var length = source.Length;
                    // The limit is 20 × 1024 × 1024 = 20,971,520 bytes, which also keeps the
                    // length within the int used to size the buffer.
                    if (length > 20 * 1024 * 1024)
                    {
                        throw new IOException("The bug report log file exceeds 20 MB.");
                    }

                    logFileBytes = new byte[(int)length];
                    var offset = 0;
                    // ReadAsync may return fewer bytes than asked for, so the loop repeats until
                    // the buffer is full.
                    while (offset < logFileBytes.Length)
                    {
                        var read = await source.ReadAsync(logFileBytes, offset, logFileBytes.Length - offset, ct)
                            .ConfigureAwait(false);
                        // Zero bytes before the buffer is full means the file shrank after its
                        // length was read.
                        if (read == 0)
                        {
                            throw new EndOfStreamException("The bug report log file changed while creating its attachment.");
                        }

                        offset += read;
                    }
                }
            }
            // Empty when no log is attached, so the signed text then ends with an empty sixth
            // line.
            var fileSha256 = logFileBytes == null ? string.Empty : ComputeSha256Hex(logFileBytes);
            var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var nonce = Guid.NewGuid().ToString("D");
            // Six lines: POST, the path, timestamp, nonce, payload hash and file hash, signed with
            // the secret and Base64-encoded.
            var stringToSign = string.Join("\n", "POST", signedPath, now, nonce, payloadSha256, fileSha256);
            var signature = LicenseCrypto.ComputeHmacSha256Base64(stringToSign, _creds.Secret);

            // Disposing the multipart content also disposes the parts added to it, including the
            // file part.
            using (var multipart = new MultipartFormDataContent())
            using (var payloadContent = new StringContent(payloadJson, Encoding.UTF8, "application/json"))
            using (var message = new HttpRequestMessage(HttpMethod.Post, uri))
            using (var linkedCts = CreateLinkedTimeoutCts(ct))
            {
                multipart.Add(payloadContent, "payload");
                if (logFileBytes != null)
                {
                    var fileContent = new ByteArrayContent(logFileBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    // The file part is labelled text/plain whatever its extension and carries the
                    // file's own name.
                    multipart.Add(fileContent, "log_file", Path.GetFileName(logFilePath));
                }

                message.Content = multipart;
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                message.Headers.Add("X-Client-Key", _creds.ApiKey);
                message.Headers.Add("X-Timestamp", now);
                message.Headers.Add("X-Nonce", nonce);
                message.Headers.Add("X-Signature", signature);
                // Sent only when a file was attached, matching the last signed line.
                if (!string.IsNullOrWhiteSpace(fileSha256))
                {
                    message.Headers.Add("X-File-SHA256", fileSha256);
                }

                return await SendAsync<TResponse>(message, linkedCts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lowercase hex with two digits per byte; for example, bytes 0x0A 0xFF give "0aff".
        /// </summary>
        private static string ConvertHashToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        private static string ComputeSha256Hex(byte[] bytes)
        {
            using (var sha256 = SHA256.Create())
            {
                // A null array is hashed as empty input.
                var hash = sha256.ComputeHash(bytes ?? Array.Empty<byte>());
                return ConvertHashToHex(hash);
            }
        }

        /// <summary>
        /// Any media type containing "json" counts, ignoring case, such as application/json,
        /// application/problem+json or text/json. Null or blank counts as not JSON.
        /// </summary>
        private static bool IsJsonContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
            {
                return false;
            }

            return contentType.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
                   contentType.EndsWith("+json", StringComparison.OrdinalIgnoreCase) ||
                   contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Takes the Content-Disposition filename* first, then filename, then fallbackFileName,
        /// then "telretia-installer.msi". It trims surrounding spaces and quotes and turns characters
        /// not allowed in file names into underscores.
        /// </summary>
        private static string GetDownloadFileName(HttpResponseMessage response, string fallbackFileName)
        {
            var contentDisposition = response.Content.Headers.ContentDisposition;
            var headerFileName = contentDisposition?.FileNameStar;

            if (string.IsNullOrWhiteSpace(headerFileName))
            {
                headerFileName = contentDisposition?.FileName;
            }

            if (string.IsNullOrWhiteSpace(headerFileName))
            {
                headerFileName = fallbackFileName;
            }

            headerFileName = (headerFileName ?? "telretia-installer.msi").Trim().Trim('"');

            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                headerFileName = headerFileName.Replace(invalidChar, '_');
            }

            // A name with no extension takes the fallback's extension, or .msi if that has none;
            // for example, "setup" with fallback "telretia.exe" becomes "setup.exe".
            if (string.IsNullOrWhiteSpace(Path.GetExtension(headerFileName)))
            {
                var extension = Path.GetExtension(fallbackFileName ?? string.Empty);
                headerFileName += string.IsNullOrWhiteSpace(extension) ? ".msi" : extension;
            }

            return headerFileName;
        }

        /// <summary>
        /// Returns the first free path: if setup.msi exists it tries setup-1.msi, then setup-2.msi,
        /// and so on.
        /// </summary>
        private static string GetUniqueFilePath(string directory, string fileName)
        {
            var extension = Path.GetExtension(fileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var filePath = Path.Combine(directory, fileName);
            var index = 1;

            while (File.Exists(filePath))
            {
                filePath = Path.Combine(directory, $"{baseName}-{index}{extension}");
                index++;
            }

            return filePath;
        }

        /// <summary>
        /// Every request body passes through here, so app_version is always the add-in's version
        /// and overrides any AppVersion the request carried; a null version is sent as an empty
        /// string.
        /// </summary>
        private string SerializeRequestBody<TRequest>(TRequest request)
        {
            var payload = CreatePayloadObject(request);
            payload["app_version"] = telretia.Core.Globals.AddinVersionNumber ?? string.Empty;

            return JsonConvert.SerializeObject(payload, s_jsonSettings);
        }

        /// <summary>
        /// A null request yields an empty object, so the body is just app_version. A non-object
        /// value such as an array is wrapped under "payload" so app_version can sit beside it.
        /// </summary>
        private JObject CreatePayloadObject<TRequest>(TRequest request)
        {
            if (request == null)
            {
                return new JObject();
            }

            var token = JToken.FromObject(request, JsonSerializer.Create(s_jsonSettings));
            if (token is JObject payload)
            {
                return payload;
            }

            telretia.Core.Logger.Write("Request payload is not a JSON object. Wrapping payload before sending app_version.", LogLevel.Warning);
            return new JObject
            {
                ["payload"] = token
            };
        }

        /// <summary>
        /// Reads the whole reply as text whatever the status and logs only method, path, status and
        /// body length before parsing. HttpStatusCode is always set to the real status afterwards.
        /// </summary>
        private async Task<TResponse> SendAsync<TResponse>(HttpRequestMessage message, CancellationToken ct)
            where TResponse : ServerResponseBase, new()
        {
            using (var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false))
            {
                var bodyText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                telretia.Core.Logger.Write(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} {1} returned HTTP {2}. Body length: {3}.",
                        message.Method,
                        message.RequestUri.AbsolutePath,
                        (int)response.StatusCode,
                        bodyText?.Length ?? 0),
                    LogLevel.Debug);

                var result = ParseResponse<TResponse>(bodyText);
                result.HttpStatusCode = (int)response.StatusCode;
                return result;
            }
        }

        /// <summary>
        /// Never throws on bad input: a blank body gives empty_response and unparseable JSON gives
        /// invalid_response. A literal null body gives a default object with Success false.
        /// </summary>
        private TResponse ParseResponse<TResponse>(string body) where TResponse : ServerResponseBase, new()
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return new TResponse
                {
                    Success = false,
                    Code = "empty_response",
                    Message = "The license server returned an empty response."
                };
            }

            try
            {
                return JsonConvert.DeserializeObject<TResponse>(body, s_jsonSettings) ?? new TResponse();
            }
            catch (Exception exception)
            {
                // Only the exception type and HRESULT are logged; the body stays out of the log.
                telretia.Core.Logger.Write(string.Format(
                        CultureInfo.InvariantCulture,
                        "License API response parsing failed. Exception: {0}; HRESULT: 0x{1:X8}. Response contents omitted.",
                        exception.GetType().FullName,
                        exception.HResult),
                    LogLevel.Error);

                return new TResponse
                {
                    Success = false,
                    Code = "invalid_response",
                    Message = "The license server returned an invalid response."
                };
            }
        }

        /// <summary>
        /// Joins base URL and endpoint with exactly one slash, so a base ending in "/api/" and
        /// endpoint "/x/y" give ".../api/x/y". A malformed result throws UriFormatException.
        /// </summary>
        private Uri BuildEndpointUri(string endpoint)
        {
            var baseUrl = _creds.Url.TrimEnd('/');
            var relativeEndpoint = endpoint.TrimStart('/');
            return new Uri(baseUrl + "/" + relativeEndpoint);
        }

        /// <summary>
        /// Combines the caller's token, TelretiaRuntime.Cancellation and a timer, so a call stops on
        /// whichever fires first; each caller disposes the source with using.
        /// </summary>
        private CancellationTokenSource CreateLinkedTimeoutCts(CancellationToken outer, TimeSpan? timeout = null)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(outer, telretia.Core.TelretiaRuntime.Cancellation);
            cts.CancelAfter(timeout ?? _timeout);
            return cts;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };

            var client = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            client.DefaultRequestHeaders.UserAgent.Clear();
            // The User-Agent is the product name and version joined by a slash.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(telretia.Core.Globals.AddinLongProductName + "/" + telretia.Core.Globals.AddinVersionNumber);

            Logger.Write("License API HTTP client created.", LogLevel.Debug);
            return client;
        }
    }
}
