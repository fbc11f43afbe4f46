using System;
using System.IO;
using System.Text;
using Game.Contracts;
using UnityEngine;
using UnityEngine.Networking;

namespace EVTATRO.Client.Net
{
    /// <summary>Uniform outcome of a EVTATRO.Core call.</summary>
    public sealed class ApiResult<T> where T : class
    {
        public bool Ok;
        public long StatusCode;   // 0 when the server was unreachable
        public T Data;            // set on success when the body deserialized
        public string ErrorCode;
        public string ErrorMessage;

        public bool IsNetworkError
        {
            // ErrorCode set by the server that equals this constant would count as a network error
            // too.
            get { return ErrorCode == ApiClient.NetworkError; }
        }
    }

    /// <summary>
    /// The game client's (only) network surface: UnityWebRequest + JsonUtility
    /// (no HttpClient/Newtonsoft on this target), Awaitable throughout.
    /// The server URL is hardcoded below (no setup screen, no config UI).
    /// </summary>
    public sealed class ApiClient
    {
        /// <summary>Reserved error code for "server disconnected".</summary>
        public const string NetworkError = "network_error";
        public const string ServerConfigKey = "evtatro.server.url";
        public const string DefaultServerUrl = "http://localhost:5000";

        /// <summary>Release build target.
        /// Change here, rebuild, done (no GUI anymore).</summary>
        public const string ReleaseServerUrl = "https://game-server.example";

        private static string _fileUrl;

        private static string FileUrl()
        {
            // Cached after the first call, including the empty result, so the file is read at most
            // once per run. Only the first non-blank trimmed line counts.
            if (_fileUrl != null) return _fileUrl;
            _fileUrl = "";
            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, "server-url.txt");
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        string t = line.Trim();
                        if (t.Length > 0) { _fileUrl = t; break; }
                    }
                }
            }
            catch (Exception) { /* no override file */ }
            return _fileUrl;
        }

        /// <summary>The release server, unless StreamingAssets/server-url.txt names
        /// another; setting it has no effect.</summary>
        public static string ServerUrl
        {
            get { string file = FileUrl(); return file.Length > 0 ? file : ReleaseServerUrl; }
            set { /* hardcoded — no config UI, not persisted */ }
        }

        /// <summary>JWT access token; null until you are logged in.</summary>
        public string AccessToken { get; set; }

        /// <summary>Real expiry of <see cref="AccessToken"/> (client clock).
        /// MaxValue when unknown — then no proactive refresh is attempted.</summary>
        public DateTime AccessExpiresAt { get; set; } = DateTime.MaxValue;

        /// <summary>The session died for good: a guarded call still got 401
        /// after the refresh attempt, or the account was disabled.</summary>
        public event Action SessionExpired;

        /// <summary>Connectivity state: a call came back as a
        /// network error → "Server offline".</summary>
        public event Action NetworkProblem;

        /// <summary>The two-token rotation performer (AppState wires it to the
        /// session store + /auth/refresh — raw tokens exist only
        /// there). Returns true on a usable new access token.</summary>
        public Func<Awaitable<bool>> RefreshHandler;

        private bool _refreshing;
        private bool _lastRefreshOk;

        /// <summary>Single-flight client rotation: concurrent callers wait for
        /// the running refresh and share its outcome.</summary>
        private async Awaitable<bool> RefreshOnceAsync()
        {
            if (RefreshHandler == null) return false;
            // Callers that arrive while a rotation runs poll once per frame and return the result
            // of that run instead of starting a second rotation with the same token.
            if (_refreshing)
            {
                while (_refreshing) await Awaitable.NextFrameAsync();
                return _lastRefreshOk;
            }
            _refreshing = true;
            try { _lastRefreshOk = await RefreshHandler(); }
            catch (Exception) { _lastRefreshOk = false; }
            finally { _refreshing = false; }
            return _lastRefreshOk;
        }

        /// <summary>Drops the session without a new request.</summary>
        internal void RaiseSessionExpired() { SessionExpired?.Invoke(); }

        public async Awaitable<ApiResult<TResp>> PostAsync<TResp>(string path, object body = null, bool auth = true) where TResp : class
        {
            // A null body still sends "{}", so POST and PUT always carry a JSON body and a
            // Content-Type header.
            string json = body == null ? "{}" : JsonUtility.ToJson(body);
            return await SendAsync<TResp>("POST", path, json, auth);
        }

        public async Awaitable<ApiResult<TResp>> PutAsync<TResp>(string path, object body, bool auth = true) where TResp : class
        {
            string json = body == null ? "{}" : JsonUtility.ToJson(body);
            return await SendAsync<TResp>("PUT", path, json, auth);
        }

        public async Awaitable<ApiResult<TResp>> GetAsync<TResp>(string path, bool auth = true) where TResp : class
        {
            // GET passes null json, so no upload handler and no Content-Type header are set.
            return await SendAsync<TResp>("GET", path, null, auth);
        }

        // --- Internals ------------------------------------------------------

        /// <summary>Two-token rotation: the preflight refreshes
        /// proactively under 45 s of life and a 401 on an auth:true call
        /// refreshes, switches the token and retries — once. A 401 that
        /// survives this ends the session. Non-auth calls and /auth/ paths
        /// keep the pure path so /auth/refresh itself can't recurse.</summary>
        private async Awaitable<ApiResult<TResp>> SendAsync<TResp>(string verb, string path,
            string json, bool auth) where TResp : class
        {
            // Only auth calls outside /auth/ take the refresh path, so the call made by
            // RefreshHandler can never trigger another refresh or a SessionExpired of its own.
            bool guarded = auth && !path.StartsWith("/auth/", StringComparison.Ordinal);
            // Proactive refresh fires once less than 45 s of life remain: a token expiring at
            // 12:00:00 is renewed by any guarded call after 11:59:15. With the MaxValue default,
            // AddSeconds(-45) stays in range and the test is never true. A failed preflight is
            // ignored; the request goes out anyway and the 401 branch handles it.
            if (guarded && !string.IsNullOrEmpty(AccessToken) &&
                DateTime.UtcNow > AccessExpiresAt.AddSeconds(-45))
                await RefreshOnceAsync();

            var result = await SendOnceAsync<TResp>(verb, path, json, auth);

            if (guarded && result.StatusCode == 401L)
            {
                if (await RefreshOnceAsync())
                    result = await SendOnceAsync<TResp>(verb, path, json, auth); // retry once, new token
                // Also true when the refresh failed and no retry was sent, so a 401 with no usable
                // new token ends the session too.
                if (result.StatusCode == 401L)
                    SessionExpired?.Invoke();
            }
            else if (guarded && result.ErrorCode == "account_disabled")
                SessionExpired?.Invoke(); // banned mid-session: menu, not a dead recovery loop
            // Raised after the session checks and for every call, guarded or not, so an
            // unreachable server always reaches the offline indicator.
            if (result.IsNetworkError) NetworkProblem?.Invoke();
            return result;
        }

        private async Awaitable<ApiResult<TResp>> SendOnceAsync<TResp>(string verb, string path,
            string json, bool auth) where TResp : class
        {
            string url = ServerUrl + path;
            using (var request = new UnityWebRequest(url, verb))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                // Timeout is in seconds.
                request.timeout = 10;
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                // Only the token is checked here; a guarded call with no token is still sent, and
                // its 401 goes through the refresh path.
                if (auth && !string.IsNullOrEmpty(AccessToken))
                    request.SetRequestHeader("Authorization", "Bearer " + AccessToken);

                request.SendWebRequest();
                while (!request.isDone)
                    await Awaitable.NextFrameAsync();

                // responseCode stays 0 when no reply arrived, which is what ApiResult.StatusCode
                // documents for an unreachable server.
                var result = new ApiResult<TResp> { StatusCode = request.responseCode };
                string text = request.downloadHandler != null ? request.downloadHandler.text : null;

                // Only ConnectionError maps to NetworkError. Protocol errors carry a status code
                // and fall through to the non-2xx branch.
                if (request.result == UnityWebRequest.Result.ConnectionError)
                {
                    // Covers DNS failures, refused connections and the editor's
                    // "No route to host" — all of them land here.
                    result.ErrorCode = NetworkError;
                    result.ErrorMessage = "Cannot reach the game server at " + ServerUrl + ".";
                    return result;
                }

                if (request.responseCode >= 200 && request.responseCode < 300)
                {
                    result.Ok = true;
                    // NoContent and empty 2xx bodies leave Data null while Ok stays true. Callers
                    // must not treat null Data as a failure.
                    if (typeof(TResp) != typeof(NoContent) && !string.IsNullOrEmpty(text))
                    {
                        // A body that does not deserialize turns a 2xx into a failure, but
                        // StatusCode keeps the 2xx value.
                        try { result.Data = JsonUtility.FromJson<TResp>(text); }
                        catch (Exception) { result.Ok = false; result.ErrorCode = "bad_response"; result.ErrorMessage = "Unexpected server response."; }
                    }
                    return result;
                }

                // Non-2xx: EVTATRO.Core sent a structured ErrorResponse (web default).
                result.ErrorCode = "http_" + request.responseCode;
                result.ErrorMessage = "Request failed (" + request.responseCode + ").";
                if (!string.IsNullOrEmpty(text))
                {
                    try
                    {
                        var err = JsonUtility.FromJson<ErrorResponse>(text);
                        // The server code replaces http_NNN only when present. The
                        // account_disabled check in SendAsync depends on this mapping.
                        if (err != null && !string.IsNullOrEmpty(err.code))
                        {
                            result.ErrorCode = err.code;
                            result.ErrorMessage = err.message;
                        }
                    }
                    catch (Exception) { /* not JSON — keep the http_NNN fallback */ }
                }
                return result;
            }
        }
    }

    /// <summary>Type selector for responses that carry no JSON body (204 endpoints).</summary>
    public sealed class NoContent { }
}
