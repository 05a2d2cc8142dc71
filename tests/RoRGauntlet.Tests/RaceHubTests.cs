/*
 * Tests signing in, joining and auditing races against a local race hub, and the plugin's local
 * web service. The helpers turn a hub authorization into its user id, sign out fully so the next
 * join must sign in on the web, and wait until a join has either hosted a lobby or stayed on the
 * title screen. Send makes HTTP calls to the web service while game frames keep running. The web
 * test checks the origin echo, the content-type rule and the authorization rules, and the last
 * test checks loadout progress on a race built in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using GalmeTor;
using RoR2;
using RoR2.UI.MainMenu;
using RoRGauntlet.Web;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class RaceHubTests
    {
        /// <summary>
        /// One shared client serves every request in these tests.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        // The hub's user id, from the authorization it hands out.
        internal static string IdOf(string user)
        {
            string auth = Hub.Instance.Authorization(user);
            // The authorization is base64 text of a JSON object and may lack padding. Its length
            // is rounded up to a multiple of four with '=', so 10 characters become 12 before
            // decoding, and then userId is read from the JSON.
            return (string)JsonNode.Parse(Convert.FromBase64String(auth.PadRight((auth.Length + 3) / 4 * 4, '=')))["userId"];
        }

        // The next join signs in on the web first.
        internal static void SignOutFully()
        {
            Game.Type("sign_out");
            // Clearing the stored authorization as well as the user id means the next join has to
            // fetch a new one from the web.
            Main.instance.authorization = null;
        }

        internal static void AssertHosted(string code, PreGameController old = null)
        {
            // A lobby counts as hosted only once a PreGameController exists that differs from the
            // old one, when one is given, and the registered race has the expected code. The main
            // menu must also be gone.
            Assert.True(Engine.RunUntil(() => PreGameController.instance && PreGameController.instance != old && LoadoutHandler.Instance.Race?.LobbyCode == code));
            Assert.False(MainMenuController.instance);
        }

        internal static void AssertStaysOnTitle(int mark, string line)
        {
            Assert.True(Engine.RunUntil(() => Game.Since(mark).Contains(line)));
            // Three more frames give a wrongly started lobby time to appear before the title
            // screen is checked.
            Engine.Frames(3);
            Assert.True(MainMenuController.instance && !PreGameController.instance);
        }

        [Fact]
        public void J5_SignInByNameAndOnTheWebAndSignOut()
        {
            Hub.SignIn();
            Game.Type("sign_in alice");
            Assert.True(Engine.RunUntil(() => Main.UserId.Value == IdOf("alice")));
            Game.Type("sign_out");
            Assert.Equal("", Main.UserId.Value);
            int mark = Game.Mark();
            // With no name, sign_in goes to the web and takes the hub's signed-in user and that
            // user's authorization.
            Game.Type("sign_in");
            Assert.True(Engine.RunUntil(() => Main.UserId.Value == IdOf("racer")));
            Assert.Contains("Received user Id from web", Game.Since(mark));
            Assert.Equal(Hub.Instance.Authorization("racer"), Main.instance.authorization);
        }

        [Fact]
        public void J6_SetEnvironmentIsSavedOnlyWhenValid()
        {
            string before = Main.EnvironmentName.Value;
            try
            {
                Game.Type("set_env dev");
                Assert.Contains("Environment = dev", File.ReadAllText("BepInEx/config/BelviDor.RoRGauntlet.cfg"));
                int mark = Game.Mark();
                // An unknown environment is logged as invalid, and the saved name stays dev.
                Game.Type("set_env xyz");
                Assert.Equal("dev", Main.EnvironmentName.Value);
                Assert.Contains("Invalid environment", Game.Since(mark));
            }
            finally
            {
                Main.EnvironmentName.Value = before;
            }
        }

        [Fact]
        public void J7_TeamIsKeptForJoinsWithoutOne()
        {
            try
            {
                Hub.ToTitle();
                Hub.SignIn();
                // The team set here is used by the join below, which names no team, and the hub
                // records team 2.
                Game.Type("set_team 2");
                Game.Type("join_race OPEN1");
                AssertHosted("OPEN1");
                Assert.Equal(("racer", "OPEN1", 2), Hub.Instance.Joins.Select(j => (j.Username, j.Code, j.Team)).Last());
            }
            finally
            {
                Game.Type("set_team 0");
            }
        }

        [Fact]
        public void J8_JoinRaceSignsInFirstAndJoinsWithPasswordOrTheCurrentRace()
        {
            Hub.ToTitle();
            Hub.SignIn();
            SignOutFully();
            Game.Type("join_race OPEN1");
            AssertHosted("OPEN1");
            Assert.Equal(IdOf("racer"), Main.UserId.Value);
            Hub.ToTitle();
            Game.Type("join_race SANC1 1 hunter2");
            AssertHosted("SANC1");
            Assert.Equal(("SANC1", 1), Hub.Instance.Joins.Select(j => (j.Code, j.Team)).Last());
            Hub.ToTitle();
            // With the registered race cleared, a bare join_race still rejoins SANC1, the last
            // race joined.
            LoadoutHandler.Instance.RegisterRace(null);
            Game.Type("join_race");
            AssertHosted("SANC1");
        }

        [Fact]
        public void J8_JoinRaceErrorsHostNothing()
        {
            Hub.ToTitle();
            Hub.SignIn();
            int mark = Game.Mark();
            Game.Type("join_race SANC1 1 wrong");
            AssertStaysOnTitle(mark, "403");
            Game.Type("join_race NOPE");
            AssertStaysOnTitle(mark, "404");
            // The count is taken before the signed-out join, which must not reach the hub at all.
            int joins = Hub.Instance.Joins.Count;
            Game.Type("sign_out");
            Game.Type("join_race");
            AssertStaysOnTitle(mark, "please `sign_in` first");
            Assert.Equal(joins, Hub.Instance.Joins.Count);
            Hub.SignIn();
        }

        [Fact]
        public void J9_AuditRaceHostsItFromTheTitleScreenAndFromARun()
        {
            Hub.ToTitle();
            Hub.SignIn();
            Game.Type("audit_race 2");
            AssertHosted("SANC1");
            Hub.StartRun("OPEN1");
            // When run from inside a run, auditing leaves the run and hosts the audited race's
            // lobby.
            Game.Type("audit_race 2");
            AssertHosted("SANC1");
            Assert.False(Run.instance);
        }

        private static HttpResponseMessage Send(HttpMethod method, string path, string auth = null, string body = null, string origin = "http://localhost", string type = "application/json")
        {
            var request = new HttpRequestMessage(method, $"http://localhost:{WebService.Instance.NegotiatedPort}/{path}");
            // TryAddWithoutValidation lets a value that is not well-formed header syntax, such as
            // a bare user name, be sent unchanged.
            if (auth != null) request.Headers.TryAddWithoutValidation("Authorization", auth);
            request.Headers.Add("Origin", origin);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, type);
            var response = http.SendAsync(request);
            // Polling through RunUntil keeps game frames going while the request is in flight,
            // instead of blocking on the task.
            Assert.True(Engine.RunUntil(() => response.IsCompleted));
            return response.Result;
        }

        [Fact]
        public void J10_WebServiceAnswersPingJoinsFromTheWebAndGuardsIt()
        {
            HttpResponseMessage pong = Send(HttpMethod.Get, "ping");
            Assert.Equal("pong", pong.Content.ReadAsStringAsync().Result);
            Assert.Equal("http://localhost", pong.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // Hosts that only begin or end like localhost get no CORS header, while localhost with
            // another port is echoed back.
            Assert.False(Send(HttpMethod.Get, "ping", origin: "http://localhost.evil.example").Headers.Contains("Access-Control-Allow-Origin"));
            Assert.False(Send(HttpMethod.Get, "ping", origin: "http://evillocalhost").Headers.Contains("Access-Control-Allow-Origin"));
            Assert.Equal("http://localhost:3001", Send(HttpMethod.Get, "ping", origin: "http://localhost:3001").Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "nope").StatusCode);
            HttpResponseMessage options = Send(HttpMethod.Options, "joinRace");
            // A preflight to joinRace gets an empty 200, and a post without authorization gets
            // 401.
            Assert.Equal((HttpStatusCode.OK, ""), (options.StatusCode, options.Content.ReadAsStringAsync().Result));
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "joinRace", body: "{\"lobbyCode\":\"OPEN1\"}").StatusCode);

            int loadout = Main.CurrentLoadout.Value;
            try
            {
                Hub.ToTitle();
                SignOutFully();
                Hub.SignIn();
                Game.Type("join_race SANC1 0 hunter2");
                AssertHosted("SANC1");
                var lobby = PreGameController.instance;
                // A page that is not a trusted origin cannot post a simple request to sign in.
                string mallory = "{\"user\":{\"id\":\"666\",\"username\":\"mallory\"},\"auth\":{}}";
                Assert.Equal(HttpStatusCode.UnsupportedMediaType, Send(HttpMethod.Post, "authorize", body: mallory, type: "text/plain").StatusCode);
                Assert.Equal(IdOf("racer"), Main.UserId.Value);
                // Joins take the signed-in authorization, not a user name.
                string auth = Hub.Instance.Authorization("racer");
                // Another user's valid authorization and a bare user name are both refused with
                // 403, and a body without lobbyCode gets 400.
                Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "joinRace", Hub.Instance.Authorization("alice"), "{\"lobbyCode\":\"OPEN1\"}").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "joinRace", "racer", "{\"lobbyCode\":\"OPEN1\"}").StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "joinRace", auth, "{}").StatusCode);
                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "joinRace", auth, "{\"lobbyCode\":\"OPEN1\"}").StatusCode);
                AssertHosted("OPEN1", lobby);
                // The web join also sets the current loadout to the race's first loadout this user
                // has not played.
                Assert.Equal(LoadoutHandler.Instance.Race.GetCurrentLoadoutIndex(Main.UserId.Value), Main.CurrentLoadout.Value);
            }
            finally
            {
                Main.CurrentLoadout.Value = loadout;
            }
        }

        [Fact]
        public void GetCurrentLoadoutIndexIsTheFirstLoadoutTheUserHasNotPlayed()
        {
            // Three loadouts with ids 1 to 3 and no submissions, so any user starts at 1.
            var race = new Race { Loadouts = Enumerable.Range(1, 3).Select(id => new GalmeTor.Loadout { Id = id }).ToList() };
            Assert.Equal(1, race.GetCurrentLoadoutIndex("7"));
            foreach (var (user, id) in new[] { ("7", 1), ("8", 2), ("7", 3) })
                race.RunSubmissions.Add(new RunSubmission { UserId = user, LoadoutId = id });
            // User 7 has played 1 and 3, and the other user's run of 2 does not count, so 2 is the
            // first one left.
            Assert.Equal(2, race.GetCurrentLoadoutIndex("7"));
            race.RunSubmissions.Add(new RunSubmission { UserId = "7", LoadoutId = 2 });
            // Once user 7 has played all three, the index goes back to 1.
            Assert.Equal(1, race.GetCurrentLoadoutIndex("7"));
        }
    }
}
