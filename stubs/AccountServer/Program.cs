// Stands in for the account web server (the sign-in service behind AccountClient): a small console
// HTTP server on 127.0.0.1 keeping accounts, sessions, stats, the social state and reports in memory.
// Start it:  dotnet run --project stubs/AccountServer -- --port 8080 --ticketSecretFile /tmp/secret
//            [--directory 127.0.0.1[:7777]] [--statusfile PATH] [--matches DIR] [--replays DIR]
//            [--reports DIR] [--legalVersion N] [--invite CODE] [--protocol N]
// and point the game at it with -accountserver=http://127.0.0.1:8080 (see README.md here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AccountServer
{
    /// <summary>The command-line settings.</summary>
    public sealed class Options
    {
        public int Port = 8080;
        public string TicketSecretFile = string.Empty;
        public string DirectoryHost = "127.0.0.1";
        public int DirectoryPort = 7777;
        public string StatusFile = string.Empty;
        public string MatchesDir = string.Empty;
        public string ReplaysDir = string.Empty;
        public string ReportsDir = string.Empty;
        public int LegalVersion = 1;
        public string Invite = string.Empty;
        public int Protocol = 114;

        /// <summary>Reads "--name value" pairs; an unknown flag or a bad value throws with a message.</summary>
        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string flag = args[i];
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null) throw new ArgumentException("Flag " + flag + " needs a value.");
                i++;
                switch (flag)
                {
                    case "--port": o.Port = int.Parse(value); break;
                    case "--ticketSecretFile": o.TicketSecretFile = value; break;
                    case "--directory":
                        int colon = value.LastIndexOf(':');
                        if (colon > 0) { o.DirectoryHost = value.Substring(0, colon); o.DirectoryPort = int.Parse(value.Substring(colon + 1)); }
                        else o.DirectoryHost = value;
                        break;
                    case "--statusfile": o.StatusFile = value; break;
                    case "--matches": o.MatchesDir = value; break;
                    case "--replays": o.ReplaysDir = value; break;
                    case "--reports": o.ReportsDir = value; break;
                    case "--legalVersion": o.LegalVersion = int.Parse(value); break;
                    case "--invite": o.Invite = value; break;
                    case "--protocol": o.Protocol = int.Parse(value); break;
                    default: throw new ArgumentException("Unknown flag " + flag + ".");
                }
            }
            return o;
        }
    }

    /// <summary>One HTTP request as the handlers see it.</summary>
    public sealed class Request
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        /// <summary>The JSON body (an empty object when there was none or it did not parse).</summary>
        public JsonObject Body = new JsonObject();
        /// <summary>The bearer token from the Authorization header, or empty.</summary>
        public string Token = string.Empty;

        public string Str(string key) => Body[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

        public long Long(string key)
        {
            if (Body[key] is not JsonValue v) return 0;
            if (v.TryGetValue(out long l)) return l;
            if (v.TryGetValue(out double d)) return (long)d;
            return v.TryGetValue(out string s) && long.TryParse(s, out l) ? l : 0;
        }

        public int Int(string key) => (int)Long(key);

        public bool Bool(string key) => Body[key] is JsonValue v && v.TryGetValue(out bool b) && b;

        public string Q(string key) => Query.TryGetValue(key, out string s) ? s : string.Empty;
    }

    /// <summary>What a handler answers: a status, a body and its type, extra headers.</summary>
    public sealed class Reply
    {
        public int Code = 200;
        public byte[] Body = Array.Empty<byte>();
        public string ContentType = "application/json";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };

        public static Reply Json(object value, int code = 200)
        {
            return new Reply { Code = code, Body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonOptions)) };
        }

        /// <summary>{"ok":false,"error":message} with the status.</summary>
        public static Reply Error(int code, string message) => Json(new { ok = false, error = message }, code);

        public static Reply Ok() => Json(new { ok = true });

        public static Reply Text(string text, int code = 200) => new Reply { Code = code, Body = Encoding.UTF8.GetBytes(text), ContentType = "text/plain; charset=utf-8" };
    }

    /// <summary>
    /// A running server: Start binds 127.0.0.1 on the options' port and answers on worker threads
    /// until Stop. Tests can run one in-process (reference this project) instead of a process.
    /// </summary>
    public sealed class Server : IDisposable
    {
        const int MaxBodyBytes = 4 * 1024 * 1024;
        readonly HttpListener listener = new HttpListener();

        /// <summary>The state and handlers (tests may read it).</summary>
        public Hub Hub { get; }

        /// <summary>The address the game's -accountserver= flag takes, e.g. http://127.0.0.1:8080.</summary>
        public string BaseUrl { get; }

        Server(Options options)
        {
            Hub = new Hub(options);
            BaseUrl = "http://127.0.0.1:" + options.Port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        /// <summary>Starts listening; throws HttpListenerException when the port is taken.</summary>
        public static Server Start(Options options)
        {
            var server = new Server(options);
            server.listener.Start();
            Task.Run(server.Loop);
            return server;
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { break; }
                _ = Task.Run(() => Serve(Hub, context));
            }
        }

        /// <summary>Stops listening.</summary>
        public void Stop()
        {
            try { listener.Close(); } catch (Exception) { }
        }

        public void Dispose() => Stop();

        static void Serve(Hub hub, HttpListenerContext context)
        {
            Reply reply;
            var request = new Request { Method = context.Request.HttpMethod.ToUpperInvariant(), Path = context.Request.Url.AbsolutePath };
            try
            {
                foreach (string key in context.Request.QueryString.AllKeys)
                    if (key != null) request.Query[key] = context.Request.QueryString[key] ?? string.Empty;
                string auth = context.Request.Headers["Authorization"] ?? string.Empty;
                if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) request.Token = auth.Substring(7).Trim();
                if (context.Request.HasEntityBody)
                {
                    using var memory = new MemoryStream();
                    context.Request.InputStream.CopyTo(memory);
                    if (memory.Length > MaxBodyBytes)
                        throw new InvalidDataException("body too large");
                    string text = Encoding.UTF8.GetString(memory.ToArray());
                    try
                    {
                        if (text.Trim().Length > 0 && JsonNode.Parse(text) is JsonObject body) request.Body = body;
                    }
                    catch (JsonException) { }
                }
                reply = hub.Handle(request);
            }
            catch (InvalidDataException)
            {
                reply = Reply.Error(413, "That request is too big.");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[AccountServer] " + request.Method + " " + request.Path + " failed: " + e);
                reply = Reply.Error(500, "The account server failed: " + e.Message);
            }
            if (request.Path != "/api/poll")
                Console.WriteLine("[AccountServer] " + request.Method + " " + request.Path + " -> " + reply.Code);
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Code;
                response.ContentType = reply.ContentType;
                foreach (KeyValuePair<string, string> header in reply.Headers) response.Headers[header.Key] = header.Value;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.OutputStream.Close();
            }
            catch (Exception) { }
        }
    }

    /// <summary>The console program: reads the flags, starts the server and runs until Ctrl+C or SIGTERM.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.Error.WriteLine("[AccountServer] " + e.Message);
                return 2;
            }
            Server server;
            try
            {
                server = Server.Start(options);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[AccountServer] Cannot listen on 127.0.0.1:" + options.Port + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("[AccountServer] Listening on " + server.BaseUrl + "/ (directory " + options.DirectoryHost + ":" + options.DirectoryPort
                + ", tickets " + (server.Hub.TicketsEnabled ? "on" : "off") + ")");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            server.Stop();
            Console.WriteLine("[AccountServer] Stopped.");
            return 0;
        }
    }
}
