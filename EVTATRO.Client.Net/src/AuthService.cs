using System;
using Game.Contracts;
using UnityEngine;

namespace EVTATRO.Client.Net
{
    /// <summary>
    /// Login / session state. Holds the account + the current tokens and wires a refresh path
    /// into the ApiClient so calls transparently recover from an expired access token.
    /// </summary>
    public sealed class AuthService
    {
        private readonly ApiClient _api;

        public AuthService(ApiClient api)
        {
            _api = api;
            // Registers the refresh path with the ApiClient, so every authenticated call made
            // through it can renew an expired access token via this service.
            _api.RefreshHandler = RefreshAsync;
        }

        public ApiClient Api => _api;
        public AccountDto Account { get; private set; }
        public string RefreshToken { get; private set; }
        public bool IsLoggedIn => Account != null && !string.IsNullOrEmpty(_api.AccessToken);

        /// <summary>
        /// Creates a beta account with an access code. The response carries no tokens, so
        /// registering does NOT log the account in — the caller logs in afterwards with the
        /// same credentials.
        /// </summary>
        public async Awaitable<ApiResult<RegisterResponse>> RegisterAsync(string username, string email, string password, string accessCode)
            => await _api.PostAsync<RegisterResponse>("/auth/register",
                new RegisterRequest { username = username, email = email, password = password, accessCode = accessCode }, auth: false);

        /// <summary>
        /// Completes an email reset-code reset: the player types the code that was emailed
        /// to them plus a new password. Sends no tokens — no session exists at this point.
        /// </summary>
        public Awaitable<ApiResult<ResetPasswordResponse>> ResetPasswordAsync(string identifier, string code, string newPassword)
            => _api.PostAsync<ResetPasswordResponse>("/auth/reset-password",
                new ResetPasswordRequest { identifier = identifier, code = code, newPassword = newPassword }, auth: false);

        public async Awaitable<ApiResult<AuthResponse>> LoginAsync(string identifier, string password)
        {
            var result = await _api.PostAsync<AuthResponse>("/auth/login",
                new LoginRequest { identifier = identifier, password = password }, auth: false);
            // Only a successful response with a body updates the session; failures leave any prior
            // session untouched.
            if (result.Ok && result.Data != null) Store(result.Data);
            return result;
        }

        public async Awaitable LogoutAsync()
        {
            // Capture the refresh token before clearing state; local state is wiped first so the
            // player is logged out even if the server call fails or never returns.
            var token = RefreshToken;
            _api.AccessToken = null;
            RefreshToken = null;
            Account = null;
            if (!string.IsNullOrEmpty(token))
                await _api.PostAsync<NoContent>("/auth/logout", new RefreshRequest { refreshToken = token }, auth: false);
        }

        /// <summary>Cheap connectivity check.</summary>
        public async Awaitable<bool> PingAsync()
        {
            var result = await _api.GetAsync<HealthDto>("/health", auth: false);
            return result.Ok;
        }

        public async Awaitable<bool> RefreshAsync()
        {
            var token = RefreshToken;
            // Without a refresh token there is nothing to renew, so report failure without
            // touching the network.
            if (string.IsNullOrEmpty(token)) return false;
            var result = await _api.PostAsync<AuthResponse>("/auth/refresh", new RefreshRequest { refreshToken = token }, auth: false);
            // A failed refresh leaves the old tokens and account in place; callers only see false.
            if (!result.Ok || result.Data == null) return false;
            Store(result.Data);
            return true;
        }

        private void Store(AuthResponse r)
        {
            _api.AccessToken = r.accessToken;
            // Floor the lifetime at 30 seconds so a zero, negative or tiny expiresInSeconds still
            // yields a usable expiry, e.g. 0 becomes UtcNow + 30s.
            _api.AccessExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(30, r.expiresInSeconds));
            RefreshToken = r.refreshToken;
            // Keep the previous account when a response omits it, so a refresh without account
            // data does not drop IsLoggedIn to false.
            if (r.account != null) Account = r.account;
        }

        [Serializable] private class HealthDto { public string status; }
    }
}
