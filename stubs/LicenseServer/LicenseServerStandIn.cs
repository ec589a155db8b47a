// Stand-in for the licence/update/bug-report server of the runtime (token, validate, activate,
// start-trial, deactivate, get-latest-release, download, bugreport). It listens on 127.0.0.1 only,
// refuses every request with a JSON error in the server's reply shape
// ({"success":false,"code":…,"message":…}) and keeps what it received so a caller can inspect it.
// It knows no key and no secret, so it grants nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public sealed class ReceivedRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public byte[] Body { get; set; }
        public string BodyText => Encoding.UTF8.GetString(Body ?? new byte[0]);
    }

    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<ReceivedRequest> _requests = new List<ReceivedRequest>();
        private readonly Thread _thread;

        /// <summary>Starts on the given port of 127.0.0.1, or on a free one for 0.</summary>
        public LicenseServerStandIn(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "LicenseServerStandIn" };
            _thread.Start();
        }

        /// <summary>The root address, e.g. http://127.0.0.1:50123/ (routes below it are accepted as sent).</summary>
        public string BaseUrl { get; }

        public IReadOnlyList<ReceivedRequest> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        /// <summary>The refusal for an endpoint (the last path segment): HTTP status, code and message.</summary>
        public static Tuple<int, string, string> RefusalFor(string endpoint)
        {
            switch (endpoint)
            {
                case "token":
                case "validate":
                case "activate":
                    return Tuple.Create(403, "license_inactive", "The licence is not active.");
                case "start-trial":
                    return Tuple.Create(403, "trial_not_available", "No trial is available.");
                case "deactivate":
                    return Tuple.Create(404, "activation_not_found", "No activation was found.");
                default:
                    return Tuple.Create(403, "access_denied", "The server refuses this request.");
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                try
                {
                    var request = context.Request;
                    byte[] body;
                    using (var memory = new MemoryStream())
                    {
                        request.InputStream.CopyTo(memory);
                        body = memory.ToArray();
                    }

                    var received = new ReceivedRequest
                    {
                        Method = request.HttpMethod,
                        Path = request.Url.AbsolutePath,
                        Headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase),
                        Body = body
                    };
                    lock (_requests) _requests.Add(received);

                    string endpoint = received.Path.TrimEnd('/').Split('/').Last();
                    var refusal = RefusalFor(endpoint);
                    byte[] reply = Encoding.UTF8.GetBytes("{\"success\":false,\"code\":\"" + refusal.Item2 + "\",\"message\":\"" + refusal.Item3 + "\"}");
                    context.Response.StatusCode = refusal.Item1;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = reply.Length;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.OutputStream.Close();
                }
                catch (Exception)
                {
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }

    public static class Program
    {
        /// <summary>Runs the stand-in until Enter is pressed: LicenseServer.exe [port].</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            using (var server = new LicenseServerStandIn(port))
            {
                Console.WriteLine("Licence server stand-in listening on " + server.BaseUrl + " (refuses every request). Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
