// Stand-in for the race hub: serves the hub's API (users, races, joins, run submissions) on
// 127.0.0.1:3000 and its sign-in page on localhost:3001, with the races kept in memory.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaceServer;

public sealed class RaceHub : IDisposable
{
    // The plug-in's `dbg` environment.
    public const string ApiUrl = "http://127.0.0.1:3000/", WebUrl = "http://localhost:3001/";
    public static string SampleRaces => Path.Combine(AppContext.BaseDirectory, "races.json");

    public sealed record Join(string UserId, string Username, string Code, int Team);
    sealed record User(string Id, string Name, string Token);
    sealed record JoinBody(string? Password, int Team);

    static readonly HttpClient Http = new();
    // Web defaults read the plug-in's PascalCase join body case-insensitively.
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    readonly HttpListener _listener = new();
    readonly JsonArray _races;
    readonly List<Join> _joins = new();
    readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, JsonObject> _current = new();
    readonly string _signedInUser;

    public RaceHub(string racesFile, string user = "racer")
    {
        _races = JsonNode.Parse(File.ReadAllText(racesFile), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsArray();
        foreach (var race in _races)
        {
            race!["runSubmissions"] ??= new JsonArray();
        }
        _signedInUser = user;
        // One listener for both sites: requests are handled one at a time, and told apart by port.
        _listener.Prefixes.Add(ApiUrl);
        _listener.Prefixes.Add(WebUrl);
        _listener.Start();
        _ = Serve();
    }

    public static RaceHub Start(string racesFile, string user = "racer") => new(racesFile, user);

    /// <summary>A copy of the races as held, submissions and passwords included.</summary>
    public JsonArray Races { get { lock (_races) return (JsonArray)_races.DeepClone(); } }

    public IReadOnlyList<Join> Joins { get { lock (_races) return _joins.ToArray(); } }

    /// <summary>The Authorization header value the plug-in would send for this user once signed in.</summary>
    public string Authorization(string username)
    {
        lock (_races) return Header(SignIn(username));
    }

    public void Dispose() => _listener.Close();

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            var (req, res) = (ctx.Request, ctx.Response);
            (int Status, object? Body) reply;
            try
            {
                lock (_races) reply = req.Url!.Port == new Uri(WebUrl).Port ? Page(req) : Api(req);
            }
            catch (Exception e)
            {
                reply = Error(e is JsonException ? 400 : 500, e.Message);
            }
            Console.WriteLine($"{req.HttpMethod} {req.RawUrl} -> {reply.Status}");
            try
            {
                res.StatusCode = reply.Status;
                res.ContentType = reply.Body is JsonNode ? "application/json" : "text/html; charset=utf-8";
                res.OutputStream.Write(Encoding.UTF8.GetBytes(reply.Body is JsonNode json ? json.ToJsonString() : (string)reply.Body!));
                res.Close();
            }
            catch (Exception e)
            {
                // The client is gone, or the listener already answered (411 for a bodiless POST).
                Console.WriteLine($"  reply not sent: {e.Message}");
            }
        }
    }

    (int, object?) Api(HttpListenerRequest req)
    {
        // Empty segments drop out, so the `dbg` endpoint's doubled slash does no harm.
        var path = req.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var body = new StreamReader(req.InputStream).ReadToEnd();
        return (req.HttpMethod, path) switch
        {
            ("POST", ["user", var name]) => (200, UserJson(SignIn(name))),
            ("GET", ["race"]) => Found(_races.FirstOrDefault(r => r!["id"]?.ToString() == req.QueryString["id"])),
            ("GET", ["race", "current"]) => Caller(req) is { } u ? Found(_current.GetValueOrDefault(u.Id)) : Error(401, "not signed in"),
            ("GET", ["race", var code]) => Found(Race(code)),
            ("PUT", ["race", var code, "join"]) => JoinRace(code, req, body),
            ("PUT", ["race", var code, "submitRun"]) => Submit(code, body),
            _ => Error(404, "no such endpoint"),
        };
    }

    (int, object?) JoinRace(string code, HttpListenerRequest req, string body)
    {
        if (Caller(req) is not { } user) return Error(401, "missing or unknown Authorization");
        if (Race(code) is not { } race) return Error(404, "no such race");
        var join = JsonSerializer.Deserialize<JoinBody>(body is "" ? "{}" : body, Web)!;
        var password = (string?)race["password"];
        if (!string.IsNullOrEmpty(password) && password != join.Password) return Error(403, "wrong password");
        _current[user.Id] = race;
        _joins.Add(new Join(user.Id, user.Name, (string)race["lobbyCode"]!, join.Team));
        Console.WriteLine($"join: user {user.Id} ({user.Name}) joined {race["lobbyCode"]} on team {join.Team}");
        return Found(race);
    }

    (int, object?) Submit(string code, string body)
    {
        if (Race(code) is not { } race) return Error(404, "no such race");
        var run = JsonNode.Parse(body)!.AsObject();
        race["runSubmissions"]!.AsArray().Add(run);
        Console.WriteLine($"submitRun: {race["lobbyCode"]} {run.ToJsonString()}");
        return (200, run.DeepClone());
    }

    (int, object?) Page(HttpListenerRequest req)
    {
        var callback = req.QueryString["callback"];
        if (req.HttpMethod != "GET" || req.Url!.AbsolutePath.Trim('/') != "authorize") return (404, "<p>Not found</p>");
        if (!Uri.TryCreate(callback + "authorize", UriKind.Absolute, out var target)) return (400, "<p>Missing callback</p>");
        var user = SignIn(_signedInUser);
        var info = new JsonObject { ["user"] = UserJson(user), ["auth"] = Auth(user) }.ToJsonString();
        // Like the real page's script, post after the page is served: the plug-in answers on its
        // game thread, possibly much later.
        _ = Task.Run(() => PostBack(target, info));
        return (200, $"<!doctype html><title>Race hub</title><p>Signed in as {WebUtility.HtmlEncode(user.Name)}. You can go back to the game.</p>");
    }

    static async Task PostBack(Uri target, string info)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, target) { Content = new StringContent(info) };
            // Exactly "application/json": the plug-in's fallback listener compares it as is.
            msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            msg.Headers.Add("Origin", WebUrl.TrimEnd('/'));
            using var res = await Http.SendAsync(msg);
            Console.WriteLine($"authorize callback {target} -> {(int)res.StatusCode}");
        }
        catch (Exception e)
        {
            Console.WriteLine($"authorize callback {target} failed: {e.Message}");
        }
    }

    User SignIn(string name)
    {
        if (!_users.TryGetValue(name, out var user))
        {
            _users[name] = user = new User((_users.Count + 1).ToString(), name, Guid.NewGuid().ToString("N"));
        }
        return user;
    }

    // The auth object the page hands out; the plug-in sends it back as unpadded Base64 of its JSON.
    static JsonObject Auth(User u) => new() { ["userId"] = u.Id, ["token"] = u.Token };
    static string Header(User u) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Auth(u).ToJsonString())).TrimEnd('=');
    static JsonObject UserJson(User u) => new() { ["id"] = u.Id, ["username"] = u.Name };

    User? Caller(HttpListenerRequest req)
    {
        var value = req.Headers["Authorization"];
        if (string.IsNullOrEmpty(value)) return null;
        try
        {
            var auth = JsonNode.Parse(Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '=')))!;
            return _users.Values.FirstOrDefault(u => u.Id == (string?)auth["userId"] && u.Token == (string?)auth["token"]);
        }
        catch (Exception)
        {
            return null; // not Base64 or not the auth object: as unknown as a wrong token
        }
    }

    JsonObject? Race(string code) =>
        _races.Select(r => r!.AsObject()).FirstOrDefault(r => string.Equals((string?)r["lobbyCode"], code, StringComparison.OrdinalIgnoreCase));

    // Races go out without their password.
    static (int, object?) Found(JsonNode? race)
    {
        if (race is null) return Error(404, "no such race");
        var copy = race.DeepClone().AsObject();
        copy.Remove("password");
        return (200, copy);
    }

    static (int, object?) Error(int status, string message) => (status, new JsonObject { ["message"] = message });
}
