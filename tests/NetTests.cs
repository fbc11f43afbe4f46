// ApiClient's and AuthService's own rules, against a small HTTP listener on the tests' server address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using EVTATRO.Client.Net;
using Game.Contracts;
using UnityEngine;
using Xunit;

namespace EVTATRO.Tests
{
    /// <summary>
    /// A bare HttpListener stands in for the game server, so every status code and body the client
    /// receives is chosen by the test.
    /// </summary>
    [Collection("Engine")]
    public class NetTests : IDisposable
    {
        /// <summary>
        /// It listens on the harness's server address, where ApiClient sends its requests.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// When there is no Authorization header the entry ends in a space, for example "POST
        /// /auth/refresh ".
        /// </summary>
        private readonly List<string> _seen = new List<string>();   // "VERB path auth-header"
        /// <summary>
        /// Set by each test before its first call. Serve passes it the request path and
        /// Authorization header and sends back the status and body it returns.
        /// </summary>
        private Func<string, string, (int status, string body)> _reply;

        public NetTests()
        {
            // Clears the address, so the Start call below does not fail on a listener that an
            // earlier test left behind.
            Harness.Stop(null);   // what a failed test left running on the same address
            Harness.StartEngine();
            _listener.Prefixes.Add(Harness.Url + "/");
            _listener.Start();
            // Serve handles one request at a time and re-arms itself for the next.
            _listener.BeginGetContext(Serve, null);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending EndGetContext throw, and Serve then returns
            // without re-arming, which ends the loop.
            _listener.Close();
            EngineHost.Shutdown();
        }

        private void Serve(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            // The next accept is started before this request is handled. Any failure, such as a
            // closed or stopped listener, ends serving quietly.
            try { ctx = _listener.EndGetContext(ar); _listener.BeginGetContext(Serve, null); }
            catch (Exception) { return; }
            string path = ctx.Request.Url.AbsolutePath, auth = ctx.Request.Headers["Authorization"] ?? "";
            // Serve runs on a pool thread while the test thread reads _seen, so writes are locked.
            lock (_seen) _seen.Add(ctx.Request.HttpMethod + " " + path + " " + auth);
            var (status, body) = _reply(path, auth);
            ctx.Response.StatusCode = status;
            // A null body is sent as an empty response.
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Drives the engine until the awaitable finishes, waiting up to 20, then returns its
        /// result or rethrows its exception.
        /// </summary>
        private static T Run<T>(Awaitable<T> call)
        {
            var awaiter = call.GetAwaiter();
            Assert.True(Harness.RunUntil(() => awaiter.IsCompleted, 20), "call did not finish");
            return awaiter.GetResult();
        }

        /// <summary>
        /// A login/refresh reply with the given tokens. For example, Token("old", "r1", 0) yields a
        /// token that is already due to expire.
        /// </summary>
        private static string Token(string access, string refresh, int seconds = 900)
            => "{\"accessToken\":\"" + access + "\",\"refreshToken\":\"" + refresh + "\",\"expiresInSeconds\":" + seconds + ",\"account\":{\"username\":\"demo\"}}";

        [Fact]
        public void Replies_map_to_results()
        {
            // "/other" has no case of its own, so it falls through to the 500 reply.
            _reply = (path, auth) => path switch
            {
                "/body" => (200, "{\"code\":\"c\",\"message\":\"m\"}"),
                "/empty" => (200, ""),
                "/bad" => (200, "{not json"),
                "/coded" => (409, "{\"code\":\"character_exists\",\"message\":\"You already have a player.\"}"),
                _ => (500, "oops"),
            };
            var api = new ApiClient();
            var body = Run(api.GetAsync<ErrorResponse>("/body"));
            Assert.True(body.Ok);
            Assert.Equal("m", body.Data.message);
            var empty = Run(api.GetAsync<ErrorResponse>("/empty"));
            Assert.True(empty.Ok);
            // An empty 200 body still counts as success, with no data.
            Assert.Null(empty.Data);
            Assert.True(Run(api.PostAsync<NoContent>("/body")).Ok);
            var bad = Run(api.GetAsync<ErrorResponse>("/bad"));
            Assert.False(bad.Ok);
            // A 200 whose body cannot be parsed becomes the "bad_response" error, and the real
            // status is kept.
            Assert.Equal("bad_response", bad.ErrorCode);
            Assert.Equal(200, bad.StatusCode);
            var coded = Run(api.GetAsync<ErrorResponse>("/coded"));
            // With an error status, the code and message come from the body and the status is
            // reported as a long.
            Assert.Equal(("character_exists", "You already have a player.", 409L), (coded.ErrorCode, coded.ErrorMessage, coded.StatusCode));
            // A 500 whose body carries no error code becomes "http_" plus the status, here
            // "http_500".
            Assert.Equal("http_500", Run(api.GetAsync<ErrorResponse>("/other")).ErrorCode);
        }

        [Fact]
        public void No_server_is_a_network_error()
        {
            // With the listener stopped, nothing answers the request, so the client sees a network
            // failure with status 0.
            _listener.Stop();
            var api = new ApiClient();
            bool offline = false;
            api.NetworkProblem += () => offline = true;
            // auth: false keeps any token handling out of this request.
            var r = Run(api.GetAsync<ErrorResponse>("/health", auth: false));
            Assert.Equal((ApiClient.NetworkError, 0L), (r.ErrorCode, r.StatusCode));
            Assert.True(r.IsNetworkError && offline);
        }

        // Login gives "old" (that many seconds of life), refresh gives "new"; only "new" is let in.
        private static (int, string) Rotating(string path, string auth, int loginSeconds)
            => path == "/auth/login" ? (200, Token("old", "r1", loginSeconds))
             : path == "/auth/refresh" ? (200, Token("new", "r2"))
             : auth == "Bearer new" ? (200, "{\"message\":\"ok\"}") : (401, "");

        [Fact]
        public void A_401_refreshes_once_and_retries_with_the_new_token()
        {
            _reply = (path, auth) => Rotating(path, auth, 900);
            var api = new ApiClient();
            var auth = new AuthService(api);
            Assert.True(Run(auth.LoginAsync("demo", "pw")).Ok);
            bool expired = false;
            api.SessionExpired += () => expired = true;
            var r = Run(api.GetAsync<ErrorResponse>("/character/me"));
            Assert.Equal("ok", r.Data.message);
            Assert.False(expired);
            // Entry 0 is the login. After it come the failed try with the old token, the refresh
            // sent without an Authorization header, and a single retry with the new token.
            Assert.Equal(new[] { "GET /character/me Bearer old", "POST /auth/refresh ", "GET /character/me Bearer new" }, _seen.GetRange(1, 3));
            // The refresh also replaced the stored refresh token, from r1 to r2.
            Assert.Equal("r2", auth.RefreshToken);
        }

        [Fact]
        public void A_refused_refresh_or_a_disabled_account_ends_the_session_and_keeps_the_tokens()
        {
            // The refresh is refused and every other path answers 401, so no request after the
            // login can succeed.
            _reply = (path, auth) => path switch
            {
                "/auth/login" => (200, Token("old", "r1")),
                "/auth/refresh" => (401, "{\"code\":\"invalid_refresh\",\"message\":\"x\"}"),
                "/banned" => (403, "{\"code\":\"account_disabled\",\"message\":\"Disabled.\"}"),
                _ => (401, ""),
            };
            var api = new ApiClient();
            var auth = new AuthService(api);
            Run(auth.LoginAsync("demo", "pw"));
            int expired = 0;
            api.SessionExpired += () => expired++;
            // When the refresh fails, the caller gets the original 401 and the session-expired
            // event fires once.
            Assert.Equal(401, Run(api.GetAsync<ErrorResponse>("/character/me")).StatusCode);
            Assert.Equal(1, expired);
            // The tokens are left as they were: still "old" and "r1".
            Assert.Equal(("old", "r1"), (api.AccessToken, auth.RefreshToken));
            // A 403 with "account_disabled" also ends the session, even though it is not a 401.
            Run(api.GetAsync<ErrorResponse>("/banned"));
            Assert.Equal(2, expired);
            // The same reply on a request without auth does not raise the event again.
            Run(api.GetAsync<ErrorResponse>("/banned", auth: false));
            Assert.Equal(2, expired);
        }

        [Fact]
        public void A_token_about_to_expire_is_refreshed_before_the_call()
        {
            // A login lifetime of 0 seconds makes the token due at once, so the client refreshes
            // before sending the request.
            _reply = (path, auth) => Rotating(path, auth, 0);
            var api = new ApiClient();
            var auth = new AuthService(api);
            Run(auth.LoginAsync("demo", "pw"));
            Run(api.GetAsync<ErrorResponse>("/character/me"));
            // There is no "Bearer old" request between the login and the refresh.
            Assert.Equal(new[] { "POST /auth/refresh ", "GET /character/me Bearer new" }, _seen.GetRange(1, 2));
        }

        [Fact]
        public void Logout_clears_the_session_before_the_server_answers()
        {
            // Every path other than the login answers 500, so the logout request itself fails.
            _reply = (path, auth) => path == "/auth/login" ? (200, Token("old", "r1")) : (500, "");
            var api = new ApiClient();
            var auth = new AuthService(api);
            Run(auth.LoginAsync("demo", "pw"));
            Assert.True(auth.IsLoggedIn);
            // Not awaited yet: the checks below run while the logout request is still in flight.
            var logout = auth.LogoutAsync();
            Assert.False(auth.IsLoggedIn);
            Assert.Null(auth.RefreshToken);
            Assert.True(Harness.RunUntil(() => logout.GetAwaiter().IsCompleted));
            // The logout POST carries no Authorization header, since the session was cleared
            // before it was sent.
            Assert.Contains("POST /auth/logout ", _seen);
        }
    }
}
