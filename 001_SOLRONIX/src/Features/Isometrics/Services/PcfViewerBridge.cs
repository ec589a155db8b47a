/*
 * Hands a generated PCF to a browser-based viewer by serving its bytes once over HTTP on the
 * loopback interface. Open reads the file and starts a listener on an OS-chosen port. It then
 * builds the viewer address carrying the local file URL and file name, starts ServeOnceAsync
 * without awaiting it, and launches the browser. ServeOnceAsync polls for connections until it has
 * served the file, the lifetime ends or SOLRONIXAccess reports a new generation. RespondAsync parses
 * each request, and WriteHeadersAsync writes the status line and CORS headers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SOLRONIX.Application.Integration;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Features.Isometrics.Services
{
    /// <summary>
    /// Opens a generated PCF in the approved browser viewer without retaining a file lock.
    /// The ephemeral loopback listener is bound to the generated file before the user's default browser
    /// is launched. It only serves that exact file once to the approved viewer origin.
    /// </summary>
    internal static class PcfViewerBridge
    {
        /// <summary>
        /// Upper bound on how long the listener waits for the browser to fetch the file; when it
        /// runs out, ServeOnceAsync logs a timeout and stops the listener.
        /// </summary>
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
        private const string ViewerUrl = "https://viewer.pcf-tools.example/pcf-viewer/";
        /// <summary>
        /// Compared case-insensitively with the request's Origin header; a request from any other
        /// origin, or with no Origin, gets 403.
        /// </summary>
        private const string ViewerOrigin = "https://viewer.pcf-tools.example";

        public static void Open(string pcfPath)
        {
            // When SOLRONIXAccess reports unavailable the call does nothing: no file check, no listener
            // and no browser.
            if (!SOLRONIXAccess.IsAvailable)
                return;

            if (string.IsNullOrWhiteSpace(pcfPath) || !File.Exists(pcfPath))
                throw new FileNotFoundException(LocalizationService.GetString("Iso_GeneratedPcfMissing"), pcfPath);

            // The whole file is read into memory here, so serving never touches the file and no
            // handle stays open while the browser loads.
            var content = File.ReadAllBytes(pcfPath);
            // The 32-hex-digit token becomes the only accepted request path, so a client that only
            // knows the port gets 403.
            var token = Guid.NewGuid().ToString("N");
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint once
            // Start has bound it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var fileUrl = $"http://127.0.0.1:{port}/{token}";
            // Both values are escaped so the local URL's colons and slashes and any spaces in the
            // file name stay single query values, e.g. name=My%20Line.pcf.
            var viewerUrl = ViewerUrl + "?pcf=" + Uri.EscapeDataString(fileUrl)
                          + "&name=" + Uri.EscapeDataString(Path.GetFileName(pcfPath));

            // Started before the browser so the listener is already accepting when the viewer asks
            // for the file; the task is discarded and reports problems only through the log.
            _ = ServeOnceAsync(listener, token, content);
            try
            {
                Process.Start(new ProcessStartInfo(viewerUrl) { UseShellExecute = true });
            }
            catch
            {
                // If the browser cannot be launched, the listener is stopped and the exception
                // goes to the caller; the pending serving loop then ends through its own handlers.
                listener.Stop();
                throw;
            }
        }

        private static async Task ServeOnceAsync(TcpListener listener, string token, byte[] content)
        {
            // Captured once; a later change of generation makes the loop stop at its next check.
            var generation = SOLRONIXAccess.Generation;
            if (!SOLRONIXAccess.IsCurrent(generation))
            {
                listener.Stop();
                return;
            }

            var expiresAt = DateTime.UtcNow.Add(Lifetime);
            try
            {
                while (DateTime.UtcNow < expiresAt)
                {
                    if (!SOLRONIXAccess.IsCurrent(generation))
                    {
                        Logger.Write("PCF viewer bridge stopped because SOLRONIX is reloading or shutting down.");
                        return;
                    }

                    // Pending is polled every 100 ms instead of blocking on accept, so expiry and
                    // generation are rechecked even if no browser ever connects.
                    if (!listener.Pending())
                    {
                        await Task.Delay(100).ConfigureAwait(false);
                        continue;
                    }

                    using (var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false))
                    {
                        client.ReceiveTimeout = 5000;
                        client.SendTimeout = 5000;
                        // Only a served GET returns true and ends the bridge; refused requests and
                        // preflights return false so the next connection is accepted, e.g. an
                        // OPTIONS preflight followed by the real GET.
                        // Async reads ignore ReceiveTimeout, so a client that sends nothing is
                        // dropped after the same 5 seconds and the loop goes back to polling.
                        var respond = RespondAsync(client, token, content);
                        if (await Task.WhenAny(respond, Task.Delay(5000)).ConfigureAwait(false) != respond)
                        {
                            _ = respond.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                            continue;
                        }
                        if (await respond.ConfigureAwait(false))
                            return;
                    }
                }

                Logger.Write("PCF viewer bridge timed out before the browser loaded the file.", LogLevel.Warning);
            }
            catch (ObjectDisposedException)
            {
                // Listener or client was disposed while the short-lived bridge was shutting down.
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
            finally
            {
                // Runs on every exit (served, timed out, generation changed or failed), so the
                // port is always released; errors from stopping are ignored.
                try { listener.Stop(); }
                catch { }
            }
        }

        private static async Task<bool> RespondAsync(TcpClient client, string token, byte[] content)
        {
            var stream = client.GetStream();
            // leaveOpen keeps the network stream usable for writing the response after the request
            // has been read.
            var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            var requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(requestLine))
                return false;

            string origin = null;
            string requestedHeaders = null;
            // Reads header lines up to the blank line or end of stream; only Origin and
            // Access-Control-Request-Headers are kept, and lines with nothing before a colon are
            // skipped.
            for (string line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync().ConfigureAwait(false));)
            {
                var separator = line.IndexOf(':');
                if (separator <= 0)
                    continue;
                var name = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = value;
                if (name.Equals("Access-Control-Request-Headers", StringComparison.OrdinalIgnoreCase)) requestedHeaders = value;
            }

            var parts = requestLine.Split(' ');
            var method = parts.Length > 0 ? parts[0] : string.Empty;
            // The query string is dropped before comparing, so /token?x=1 still matches /token; a
            // request line without a path gives an empty path and is refused.
            var path = parts.Length > 1 ? parts[1].Split('?')[0] : string.Empty;
            var expectedPath = "/" + token;
            var tokenAccepted = string.Equals(path, expectedPath, StringComparison.Ordinal);
            var originAccepted = string.Equals(origin, ViewerOrigin, StringComparison.OrdinalIgnoreCase);

            // Path and origin are checked before the method, so even a preflight from a wrong
            // origin gets 403 without CORS headers.
            if (!tokenAccepted || !originAccepted)
            {
                await WriteHeadersAsync(stream, "403 Forbidden", 0, null, null).ConfigureAwait(false);
                return false;
            }

            // Answers the CORS preflight by echoing the requested headers; no file is sent yet, so
            // the bridge keeps waiting for the GET.
            if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                await WriteHeadersAsync(stream, "204 No Content", 0, ViewerOrigin, requestedHeaders).ConfigureAwait(false);
                return false;
            }

            if (!method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                await WriteHeadersAsync(stream, "405 Method Not Allowed", 0, ViewerOrigin, null).ConfigureAwait(false);
                return false;
            }

            await WriteHeadersAsync(stream, "200 OK", content.Length, ViewerOrigin, null).ConfigureAwait(false);
            await stream.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
            return true;
        }

        private static async Task WriteHeadersAsync(
            Stream stream,
            string status,
            int contentLength,
            string allowedOrigin,
            string requestedHeaders)
        {
            var builder = new StringBuilder()
                .Append("HTTP/1.1 ").Append(status).Append("\r\n")
                .Append("Content-Length: ").Append(contentLength).Append("\r\n")
                .Append("Content-Type: text/plain; charset=utf-8\r\n")
                .Append("Cache-Control: no-store\r\n")
                .Append("Connection: close\r\n");
            // CORS headers are added only when an origin is passed, which RespondAsync does for
            // 204, 405 and 200 but not for 403.
            if (!string.IsNullOrEmpty(allowedOrigin))
            {
                builder
                    .Append("Access-Control-Allow-Origin: ").Append(allowedOrigin).Append("\r\n")
                    .Append("Access-Control-Allow-Methods: GET, OPTIONS\r\n")
                    .Append("Access-Control-Allow-Private-Network: true\r\n")
                    .Append("Vary: Origin\r\n");
                if (!string.IsNullOrWhiteSpace(requestedHeaders))
                    builder.Append("Access-Control-Allow-Headers: ").Append(requestedHeaders).Append("\r\n");
            }

            builder.Append("\r\n");
            var headers = Encoding.ASCII.GetBytes(builder.ToString());
            await stream.WriteAsync(headers, 0, headers.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
    }
}
