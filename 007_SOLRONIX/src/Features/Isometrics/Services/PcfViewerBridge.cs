/*
 * Hands a PCF file to a browser viewer page by serving it from a short-lived loopback HTTP server.
 * Open reads the file, binds a random local port, builds a tokened file URL, starts serving in the
 * background and launches the browser on the viewer page. ServeOnceAsync polls for connections for
 * up to two minutes and ends after the first complete GET. RespondAsync parses one request and
 * answers only the matching token and origin, writing every response header through
 * WriteHeadersAsync.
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

namespace SOLRONIX.Features.Isometrics.Services;

internal static class PcfViewerBridge
{
    private const string ViewerUrl = "https://pcf-viewer.example/viewer/";
    private const string ViewerOrigin = "https://pcf-viewer.example";
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Starts a one-shot loopback server and opens the standalone viewer with
    /// the PCF URL as a query parameter. Only the viewer origin may read the
    /// unguessable file URL; Chrome additionally receives its private-network
    /// preflight approval. No PCF file is uploaded anywhere.
    /// </summary>
    public static void Open(string pcfPath)
    {
        // Without access, the method returns silently without throwing.
        if (!SOLRONIXAccess.IsAvailable)
            return;
        if (string.IsNullOrWhiteSpace(pcfPath) || !File.Exists(pcfPath))
            throw new FileNotFoundException(LocalizationService.GetString("Iso_GeneratedPcfMissing"), pcfPath);

        // The bytes are read once here and served from memory, so later edits to the file are not
        // seen by the viewer.
        byte[] content = File.ReadAllBytes(pcfPath);
        // The N format yields 32 hex digits with no hyphens, which form the whole URL path.
        string token = Guid.NewGuid().ToString("N");
        // Port 0 lets the system pick a free port, which is read back after Start.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string fileUrl = $"http://127.0.0.1:{port}/{token}";
        string viewerUrl = ViewerUrl
            + "?pcf=" + Uri.EscapeDataString(fileUrl)
            + "&name=" + Uri.EscapeDataString(Path.GetFileName(pcfPath));

        // The task is discarded on purpose: serving continues after Open returns, and its
        // exceptions are caught and logged inside it.
        _ = ServeOnceAsync(listener, token, content);
        try
        {
            Process.Start(new ProcessStartInfo(viewerUrl) { UseShellExecute = true });
        }
        catch
        {
            // If the browser can't be launched, stopping the listener ends the background loop.
            // The original exception is then rethrown.
            listener.Stop();
            throw;
        }
    }

    private static async Task ServeOnceAsync(TcpListener listener, string token, byte[] content)
    {
        // The generation is captured once. A later change ends the loop at its next check.
        long generation = SOLRONIXAccess.Generation;
        if (!SOLRONIXAccess.IsCurrent(generation))
        {
            listener.Stop();
            return;
        }

        DateTime expiresAt = DateTime.UtcNow.Add(Lifetime);
        try
        {
            while (DateTime.UtcNow < expiresAt)
            {
                if (!SOLRONIXAccess.IsCurrent(generation))
                {
                    Logger.Write("PCF viewer bridge stopped because SOLRONIX is reloading or shutting down.");
                    return;
                }
                // Polling Pending every 100 ms, rather than blocking in Accept, lets the expiry
                // time and the generation be rechecked between connections.
                if (!listener.Pending()) { await Task.Delay(100).ConfigureAwait(false); continue; }
                using (TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false))
                {
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 5000;
                    // Socket timeouts do not apply to async reads, so the exchange is bounded here;
                    // leaving the using block closes an idle connection and the loop keeps waiting.
                    Task<bool> respond = RespondAsync(client, token, content);
                    if (await Task.WhenAny(respond, Task.Delay(5000)).ConfigureAwait(false) != respond)
                        continue;
                    bool served = await respond.ConfigureAwait(false);
                    // Forbidden, preflight and rejected requests return false, so the loop keeps
                    // waiting; only a complete GET ends it.
                    if (served) return; // The one-click preview transfer is complete.
                }
            }
            Logger.Write("PCF viewer bridge timed out before the browser loaded the file.", LogLevel.Warning);
        }
        catch (ObjectDisposedException) { /* Listener was intentionally stopped. */ }
        catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }
        finally
        {
            try { listener.Stop(); } catch { }
        }
    }

    private static async Task<bool> RespondAsync(TcpClient client, string token, byte[] content)
    {
        NetworkStream stream = client.GetStream();
        // Only the request line and headers up to the first blank line are read. Any request body
        // is ignored.
        StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
        string requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(requestLine)) return false;
        string origin = null;
        string requestedHeaders = null;
        string headerLine;
        while (!string.IsNullOrEmpty(headerLine = await reader.ReadLineAsync().ConfigureAwait(false)))
        {
            int separator = headerLine.IndexOf(':');
            // A separator greater than 0 skips lines that have no header name before the colon.
            if (separator > 0)
            {
                string name = headerLine.Substring(0, separator).Trim();
                string value = headerLine.Substring(separator + 1).Trim();
                if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = value;
                if (name.Equals("Access-Control-Request-Headers", StringComparison.OrdinalIgnoreCase))
                    requestedHeaders = value;
            }
        }

        string[] requestParts = requestLine.Split(' ');
        string method = requestParts.Length > 0 ? requestParts[0] : string.Empty;
        // The query is stripped before the path is compared, and the token comparison is ordinal
        // and case-sensitive.
        string path = requestParts.Length > 1 ? requestParts[1].Split('?')[0] : string.Empty;
        bool pathMatches = string.Equals(path, "/" + token, StringComparison.Ordinal);
        // A request without an Origin header leaves origin null, fails this check and gets 403.
        bool originMatches = string.Equals(origin, ViewerOrigin, StringComparison.OrdinalIgnoreCase);
        if (!pathMatches || !originMatches)
        {
            await WriteHeadersAsync(stream, "403 Forbidden", 0, null, null).ConfigureAwait(false);
            return false;
        }
        if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            // Chrome asks this before fetching loopback content from the public
            // HTTPS page. The response is scoped to the viewer origin and single token.
            await WriteHeadersAsync(stream, "204 No Content", 0, ViewerOrigin, requestedHeaders).ConfigureAwait(false);
            // A preflight is not the transfer itself, so false keeps the server waiting for the
            // following GET.
            return false;
        }
        if (!method.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            await WriteHeadersAsync(stream, "405 Method Not Allowed", 0, ViewerOrigin, null).ConfigureAwait(false);
            return false;
        }
        // Content-Length is the byte count of the file, and every response is labelled as plain
        // text.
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
        StringBuilder headers = new StringBuilder();
        headers.Append("HTTP/1.1 ").Append(status).Append("\r\n")
               .Append("Content-Length: ").Append(contentLength).Append("\r\n")
               .Append("Content-Type: text/plain; charset=utf-8\r\n")
               .Append("Cache-Control: no-store\r\n")
               .Append("Connection: close\r\n");
        // Cross-origin headers are added only when an origin is passed. The 403 response carries
        // none, so the page cannot read it.
        if (!string.IsNullOrEmpty(allowedOrigin))
        {
            headers.Append("Access-Control-Allow-Origin: ").Append(allowedOrigin).Append("\r\n")
                   .Append("Access-Control-Allow-Methods: GET, OPTIONS\r\n")
                   .Append("Access-Control-Allow-Private-Network: true\r\n")
                   .Append("Vary: Origin\r\n");
            // The headers the browser asked for in its preflight are echoed back unchanged.
            if (!string.IsNullOrWhiteSpace(requestedHeaders))
                headers.Append("Access-Control-Allow-Headers: ").Append(requestedHeaders).Append("\r\n");
        }
        // The blank line ends the header block; any body is written by the caller afterwards.
        headers.Append("\r\n");
        byte[] bytes = Encoding.ASCII.GetBytes(headers.ToString());
        await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }
}
