/*
 * Runs a local HTTP listener that a browser page uses to sign the mod in and to ask it to join a
 * race. Startup binds the first free localhost port from 49152 upward, then handles requests one
 * at a time, adding CORS headers and dispatching on the last URL path segment. An authorize call
 * stores the username and raises SignedIn. joinRace needs that username plus an Authorization
 * header equal to Main.instance.authorization before it raises JoinRace. Shutdown closes the
 * listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using GalmeTor;
using Logger = RoRGauntlet.Log;

namespace RoRGauntlet.Web
{
    public sealed class WebService
    {
        private delegate void HttpHandler(HttpListenerRequest request, HttpListenerResponse response);

        public static readonly WebService Instance = new WebService();
        
        private HttpListener _listener;
        private string _username;
        /// <summary>
        /// The port actually bound; it is set only when Startup succeeds and stays 0 otherwise.
        /// </summary>
        public int NegotiatedPort { get; private set; }
        private WebService() { }

        /// <summary>
        /// async void, so callers cannot await it or observe its exceptions; control returns to
        /// them at the first await, after the port is bound.
        /// </summary>
        public async void Startup()
        {
            // Listen for incoming user registration/validation connections
            _listener = new HttpListener();
            bool success = false;
 
            // Tries ports 49152 to 65535 in order and stops at the first one where Start succeeds.
            for (int port = 49152; port < 65536 && !success; port++)
            {
                try
                {
                    _listener.Prefixes.Add($"http://localhost:{port}/");
                    _listener.Start();
                    success = true;
                    Logger.Info($"Listening for user on port {port}");
                    NegotiatedPort = port;
                }
                catch (Exception ex)
                {
                    // Clearing the prefixes means the next attempt registers only its own port.
                    _listener.Prefixes.Clear();
                    Logger.Error_NoCallerPrefix(ex);
                    continue;
                }
                break;
            }

            if (!success)
            {
                Logger.Error("Failed to bind any port for server");
                return;
            }
            
            // Shutdown's Close makes the pending GetContextAsync throw ObjectDisposedException,
            // which is caught here and ends the loop quietly.
            try
            {
                do
                {
                    // Each request is awaited and handled before the next is accepted, so a slow
                    // handler delays the others.
                    var context = await _listener.GetContextAsync();
                    var request = context.Request;
                    var response = context.Response;
                    addCorsHeaders(request.Headers.Get("origin"), response);
                    Handle(request, response);

                } while (_listener.IsListening);
            } catch(ObjectDisposedException /* expected */) {}
        }

        public void Shutdown()
        {
            // Call only after Startup, which is what creates _listener.
            _listener.Close();
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Preflight OPTIONS requests get only the CORS headers already added, with the default
            // status and an empty body.
            if (request.HttpMethod == HttpMethod.Options.Method)
            {
                response.OutputStream.Close();
                return;
            }

            // Dispatch uses only the last path segment: /ping and /x/ping both reach ping, while
            // /ping/ ends in "ping/" and gets 404.
            var resource = request.Url.Segments[request.Url.Segments.Length - 1];
            HttpHandler handler = GetHandlerForResource(resource);
            try
            {
                // Any exception from a handler, including one caused by a malformed body, is
                // turned into a 500.
                handler(request, response);
            }
            catch (Exception e)
            {
                Logger.Error_NoCallerPrefix($"Failed to handle request {e}");
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.OutputStream.Close();
            }
        }

        private HttpHandler GetHandlerForResource(string resource)
        {
            switch (resource)
            {
                case "authorize":
                    return HandleAuthorize;
                case "joinRace":
                    return HandleJoinRace;
                case "ping":
                    return (_, response) =>
                    {
                        var bs = Encoding.UTF8.GetBytes("pong");
                        response.OutputStream.Write(bs, 0, bs.Length);
                        response.OutputStream.Close();
                    };
                default:
                    return (_, response) =>
                    {
                        response.StatusCode = (int) HttpStatusCode.NotFound;
                        response.OutputStream.Close();
                    };
            }
        }
        
        public event EventHandler<UserInfo>? SignedIn;

        private void HandleAuthorize(HttpListenerRequest request, HttpListenerResponse response)
        {
            // A JSON body needs a CORS preflight, which only trusted origins pass, so no other web
            // page can sign the game in.
            if (request.ContentType?.StartsWith("application/json") != true)
            {
                response.StatusCode = (int)HttpStatusCode.UnsupportedMediaType;
                response.OutputStream.Close();
                return;
            }
            using var reader = new StreamReader(request.InputStream,
                request.ContentEncoding);
            var content = reader.ReadToEnd();
            // SignedIn subscribers run before _username is stored; if the body is empty or a
            // subscriber throws, the request becomes a 500 and the username stays unset.
            var userInfo = JsonConvert.DeserializeObject<UserInfo>(content);
            SignedIn?.Invoke(this, userInfo);
            _username = userInfo.User.Username;
            response.OutputStream.Close();
        }

        public event EventHandler<string>? JoinRace;
        private void HandleJoinRace(HttpListenerRequest request, HttpListenerResponse response)
        {
            var auth = request.Headers["Authorization"];

            // 401 until an authorize call has stored a username or whenever the header is absent;
            // 403 when the header differs from Main.instance.authorization.
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(auth))
            {
                response.StatusCode = (int)HttpStatusCode.Unauthorized;
                var bs = Encoding.UTF8.GetBytes("No authorization, call /authorize first");
                response.OutputStream.Write(bs, 0, bs.Length);
                response.OutputStream.Close();
                return;
            }

            if (Main.instance.authorization != auth)
            {
                response.StatusCode = (int)HttpStatusCode.Forbidden;
                var bs = Encoding.UTF8.GetBytes("Authorization changed, need to re-authorize mod");
                response.OutputStream.Write(bs, 0, bs.Length);
                response.OutputStream.Close();
                return;
            }

            using var reader = new StreamReader(request.InputStream,
                request.ContentEncoding);
            var body = reader.ReadToEnd();
            // The anonymous template gives the expected shape; a body whose lobbyCode is missing
            // or empty yields 400 and no JoinRace event.
            var parsed =
                JsonConvert.DeserializeAnonymousType(body, new { lobbyCode = "" });
            
            if (!string.IsNullOrEmpty(parsed.lobbyCode))
            {
                JoinRace?.Invoke(this, parsed.lobbyCode);
            }
            else
            {
                response.StatusCode = 400;
            }
            response.OutputStream.Close();
        }

        /// <summary>
        /// Only accept requests from origins we trust; the sign-in listener answers through it too.
        /// </summary>
        internal static void addCorsHeaders(string origin, HttpListenerResponse response)
        {
            // Append CORS headers for allowed origins only
            // Compared by host, so that a name that only ends like a trusted one is not trusted.
            if (Uri.TryCreate(origin, UriKind.Absolute, out var originUri)
                && (originUri.Host == "races.example" || originUri.Host.EndsWith(".races.example") || originUri.Host == "localhost"))
            {

                // The allowed headers match what authorize and joinRace read: a JSON Content-Type
                // and Authorization.
                response.AddHeader("Access-Control-Allow-Headers", "Authorization,Content-Type");
                response.AddHeader("Access-Control-Allow-Methods", "POST,OPTIONS");
                // The request's own origin is echoed back rather than a wildcard. A missing or
                // non-absolute origin fails TryCreate and gets no CORS headers, so a browser
                // blocks the cross-origin call.
                response.AddHeader("Access-Control-Allow-Origin", origin);
            }
        }
    }   
}
