// Stand-in for Unity's networking: UnityWebRequest does the real HTTP request with HttpClient in
// the background (a coroutine yielding its operation waits until it is done); the multiplayer
// layer is the host alone, so the server is active while a game is hosted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>();
        private Dictionary<string, string> _responseHeaders = new Dictionary<string, string>();
        private readonly string _method, _url, _body;

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private UnityWebRequest(string method, string url, string body)
        {
            _method = method;
            _url = url;
            _body = body;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest("GET", uri, null);
        public static UnityWebRequest Put(string uri, string bodyData) => new UnityWebRequest("PUT", uri, bodyData);
        public static UnityWebRequest Post(string uri, string postData) => new UnityWebRequest("POST", uri, postData);

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;
        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out string v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => _responseHeaders;
        public string GetError() => error;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try
                {
                    var message = new HttpRequestMessage(new HttpMethod(_method), _url);
                    if (_body != null)
                        message.Content = new StringContent(_body, Encoding.UTF8, GetRequestHeader("Content-Type") ?? "application/x-www-form-urlencoded");
                    foreach (var header in _requestHeaders.Where(h => h.Key != "Content-Type"))
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using (HttpResponseMessage response = await client.SendAsync(message))
                    {
                        responseCode = (long)response.StatusCode;
                        downloadHandler.text = await response.Content.ReadAsStringAsync();
                        _responseHeaders = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
                        result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                        if (!response.IsSuccessStatusCode) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.Message;
                }
                op.isDone = true;
            });
            return op;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private volatile bool _done;

        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone { get => _done; internal set => _done = value; }
    }

    public struct NetworkInstanceId
    {
        public uint Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>()?.netId ?? default;

        public virtual void OnStartServer()
        {
        }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static uint next;
        public NetworkInstanceId netId;

        /// <summary>
        /// Every instance takes the next number from a static counter as soon as it wakes, spawned
        /// or not, unlike UNet, which assigns netId only when the server spawns the object.
        /// </summary>
        private void Awake() => netId = new NetworkInstanceId { Value = ++next };
    }

    public static class NetworkServer
    {
        /// <summary>The game sets it while it hosts a game.</summary>
        public static bool active { get; set; }

        /// <summary>The object starts on the server: its network behaviours are told so.</summary>
        public static void Spawn(GameObject obj)
        {
            // Only the root object's network behaviours get OnStartServer. UNet's Spawn also needs
            // a NetworkIdentity (it logs an error without one), assigns the netId and sends the
            // object to clients, none of which happens here.
            foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>()) behaviour.OnStartServer();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SyncVar : Attribute
    {
    }

    /// <summary>
    /// This attribute has no effect here. In UNet a [Server] method logs a warning and returns
    /// early when NetworkServer.active is false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class Server : Attribute
    {
    }
}
