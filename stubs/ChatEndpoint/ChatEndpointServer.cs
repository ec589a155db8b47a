// Stand-in for the user's own chat endpoint: the HTTP service whose URL and bearer token the chat
// settings hold. It listens on 127.0.0.1 only, on a free port, and answers each
// POST {"message","sessionId"} with the bearer token it was given with a reply computed from that
// request: "Echo (<sessionId>): <last line of the message>". The reply is written in the shape
// named by the URL's "shape" query value: plain (text/plain, the default), output, text, message or
// response (a JSON object with that field), string (a JSON string) or array (a one-element JSON
// array of {"output"}). A wrong or missing bearer gives 401, anything but POST 405.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatEndpoint
{
    public sealed class ChatEndpointServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private readonly string _bearer;
        private readonly List<string> _requests = new List<string>();

        public ChatEndpointServer(string bearer)
        {
            _bearer = bearer;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "chat endpoint stand-in" };
            _thread.Start();
        }

        public int Port { get; }

        /// <summary>The address to put into the chat settings, e.g. Url("output").</summary>
        public string Url(string shape = null) => "http://127.0.0.1:" + Port + "/chat" + (shape == null ? string.Empty : "?shape=" + shape);

        /// <summary>Bodies of the requests received so far.</summary>
        public IList<string> Requests { get { lock (_requests) return _requests.ToArray(); } }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception) { }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod != "POST") { context.Response.StatusCode = 405; return; }
            if (request.Headers["Authorization"] != "Bearer " + _bearer) { context.Response.StatusCode = 401; return; }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            lock (_requests) _requests.Add(body);

            JObject json = JObject.Parse(body);
            string message = (string)json["message"] ?? string.Empty;
            string sessionId = (string)json["sessionId"] ?? string.Empty;
            string[] lines = message.Replace("\r", string.Empty).Split('\n');
            string reply = "Echo (" + sessionId + "): " + lines[lines.Length - 1];

            string shape = request.QueryString["shape"] ?? "plain";
            string content;
            string type = "application/json";
            switch (shape)
            {
                case "output": case "text": case "message": case "response":
                    content = new JObject { [shape] = reply }.ToString(Formatting.None); break;
                case "string":
                    content = JsonConvert.SerializeObject(reply); break;
                case "array":
                    content = new JArray(new JObject { ["output"] = reply }).ToString(Formatting.None); break;
                default:
                    content = reply; type = "text/plain"; break;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(content);
            context.Response.StatusCode = 200;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
            _thread.Join(TimeSpan.FromSeconds(2));
        }
    }
}
