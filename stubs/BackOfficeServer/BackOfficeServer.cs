// Stand-in for the back-office server (its SignalR hub "SynchServerHub"), which can't be had here
// and whose SignalR server packages are not served. It speaks the part of the SignalR 2 protocol
// that the service's .NET client uses (negotiate, connect and reconnect as server-sent events with
// keep-alives, start, send, abort, ping) at any path ending in /signalr, and serves the hub method
// UtilizarToken(int endpoint, Guid token, Guid machineId) -> bool by checking the endpoint and
// token against the pairs given to it at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackOfficeServer
{
    public class SynchServerHubStandIn
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly IDictionary<int, Guid> tokens;
        private readonly Dictionary<string, Stream> streams = new Dictionary<string, Stream>();
        private Timer keepAlive;

        /// <param name="url">where it listens, e.g. http://localhost:8088</param>
        /// <param name="tokens">the token that each endpoint accepts</param>
        public SynchServerHubStandIn(string url, IDictionary<int, Guid> tokens)
        {
            this.tokens = tokens;
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
        }

        public void Start()
        {
            listener.Start();
            keepAlive = new Timer(_ => Broadcast("data: {}\n\n"), null, 2000, 2000);
            listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>Stops listening and ends every open stream.</summary>
        public void Stop()
        {
            keepAlive.Dispose();
            lock (streams)
            {
                foreach (Stream stream in streams.Values) Close(stream);
                streams.Clear();
            }
            listener.Close();
        }

        public bool UtilizarToken(int endpoint, Guid token, Guid machineId)
        {
            Guid expected;
            bool accepted = machineId != Guid.Empty && tokens.TryGetValue(endpoint, out expected) && expected == token;
            Console.WriteLine("UtilizarToken(" + endpoint + ", " + token + ", " + machineId + "): " + (accepted ? "accepted" : "refused"));
            return accepted;
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            try
            {
                Handle(context);
            }
            catch (Exception ex)
            {
                Console.WriteLine(context.Request.Url.AbsolutePath + ": " + ex.Message);
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            int hubPath = path.LastIndexOf("/signalr", StringComparison.OrdinalIgnoreCase);
            if (hubPath < 0)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            string basePath = path.Substring(0, hubPath + "/signalr".Length);
            switch (path.Substring(basePath.Length).Trim('/').ToLowerInvariant())
            {
                case "negotiate":
                    // The negotiate reply is fixed, with TryWebSockets false, and its
                    // ConnectionToken is never checked later: start, send, ping and the streams
                    // accept any token or none, whereas a SignalR 2 server refuses requests whose
                    // token it did not issue.
                    Reply(context, new JObject
                    {
                        ["Url"] = basePath,
                        ["ConnectionToken"] = Guid.NewGuid().ToString(),
                        ["ConnectionId"] = Guid.NewGuid().ToString(),
                        ["KeepAliveTimeout"] = 10.0,
                        ["DisconnectTimeout"] = 30.0,
                        ["ConnectionTimeout"] = 110.0,
                        ["TryWebSockets"] = false,
                        ["ProtocolVersion"] = "1.5",
                        ["TransportConnectTimeout"] = 5.0,
                        ["LongPollDelay"] = 0.0
                    });
                    break;
                // connect and reconnect always get a server-sent event stream, whatever transport
                // the query names, and a poll request gets 404. Of the SignalR 2 transports, only
                // serverSentEvents works here, and with WebSockets ruled out the .NET client's
                // automatic transport tries it first.
                case "connect":
                case "reconnect":
                    OpenStream(context);
                    break;
                case "start":
                    Reply(context, new JObject { ["Response"] = "started" });
                    break;
                case "ping":
                    Reply(context, new JObject { ["Response"] = "pong" });
                    break;
                case "send":
                    Reply(context, Invoke(context.Request));
                    break;
                case "abort":
                    EndStream(context.Request.QueryString["connectionToken"]);
                    context.Response.Close();
                    break;
                default:
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    break;
            }
        }

        private void OpenStream(HttpListenerContext context)
        {
            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            Stream stream = context.Response.OutputStream;
            EndStream(context.Request.QueryString["connectionToken"]);
            lock (streams) streams[context.Request.QueryString["connectionToken"] ?? ""] = stream;
            Write(stream, "data: initialized\n\n");
            Write(stream, "data: {\"C\":\"s-0,0\",\"S\":1,\"M\":[]}\n\n");
        }

        /// <summary>A hub call: data={"I":id,"H":hub,"M":method,"A":[args]} answered {"I":id,"R":result}.</summary>
        private JObject Invoke(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            string data = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                              .Where(p => p[0] == "data").Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).Single();
            JObject call = JObject.Parse(data);
            var answer = new JObject { ["I"] = call["I"] };
            string hub = (string)call["H"], method = (string)call["M"];
            JArray args = (JArray)call["A"];
            if (string.Equals(hub, "SynchServerHub", StringComparison.OrdinalIgnoreCase)
                && string.Equals(method, "UtilizarToken", StringComparison.OrdinalIgnoreCase) && args.Count == 3)
            {
                answer["R"] = UtilizarToken(args[0].ToObject<int>(), args[1].ToObject<Guid>(), args[2].ToObject<Guid>());
            }
            else
            {
                answer["E"] = "'" + method + "' method could not be resolved on hub '" + hub + "'.";
            }
            return answer;
        }

        private static void Reply(HttpListenerContext context, JObject json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private void Broadcast(string text)
        {
            lock (streams)
            {
                foreach (var connection in streams.ToArray())
                {
                    if (!Write(connection.Value, text))
                    {
                        streams.Remove(connection.Key);
                        Close(connection.Value);
                    }
                }
            }
        }

        /// <summary>Ends the stream of a connection, as an abort (or a new stream) asks.</summary>
        private void EndStream(string connectionToken)
        {
            Stream stream;
            lock (streams)
            {
                if (connectionToken == null || !streams.TryGetValue(connectionToken, out stream)) return;
                streams.Remove(connectionToken);
            }
            Close(stream);
        }

        private static bool Write(Stream stream, string text)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Close(Stream stream)
        {
            try { stream.Close(); } catch (Exception) { }
        }
    }

    public static class Program
    {
        /// <summary>BackOfficeServer.exe [url] [endpoint=token ...]</summary>
        public static int Main(string[] args)
        {
            string url = args.FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ?? "http://localhost:8088";
            var tokens = args.Where(a => a.Contains("=")).Select(a => a.Split('='))
                             .ToDictionary(p => int.Parse(p[0]), p => Guid.Parse(p[1]));
            var server = new SynchServerHubStandIn(url, tokens);
            server.Start();
            Console.WriteLine("Back-office stand-in: hub SynchServerHub at " + url + "/SignalR (" + tokens.Count + " endpoint tokens). Ctrl+C stops it.");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
