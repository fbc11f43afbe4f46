// Plain stand-in for the game server: health, login, tokens, registration and password reset.
using System;
using System.Linq;
using Game.Contracts;
using Game.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class AuthRoutes
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

            app.MapPost("/auth/login", (State st, LoginRequest req) =>
            {
                lock (st.Lock)
                {
                    var a = st.FindAccount(req.identifier);
                    if (a == null) return Auth.Error(404, "account_not_found", "No account found for that username or email.");
                    if (a.Password != req.password) return Auth.Error(401, "invalid_credentials", "Incorrect password.");
                    if (a.Disabled) return Auth.Error(403, "account_disabled", "This account has been disabled.");
                    return Results.Ok(st.OpenSession(a));
                }
            });

            app.MapPost("/auth/refresh", (State st, RefreshRequest req) =>
            {
                lock (st.Lock)
                {
                    var r = st.Refresh(req.refreshToken);
                    return r == null ? Auth.Error(401, "invalid_refresh", "Your session has ended. Please log in again.") : Results.Ok(r);
                }
            });

            app.MapPost("/auth/logout", (State st, RefreshRequest req) =>
            {
                lock (st.Lock) st.EndSession(req.refreshToken);
                return Results.NoContent();
            });

            app.MapPost("/auth/register", (State st, RegisterRequest req) =>
            {
                var email = (req.email ?? "").Trim();
                if (!AccountRules.IsValidUsername(req.username)) return Auth.Error(400, "invalid_username", AccountRules.UsernameHint);
                if (!AccountRules.IsValidEmail(email)) return Auth.Error(400, "invalid_email", AccountRules.EmailHint);
                if (!AccountRules.IsValidPassword(req.password)) return Auth.Error(400, "weak_password", AccountRules.PasswordHint);
                lock (st.Lock)
                {
                    if (st.Accounts.Any(a => string.Equals(a.Username, req.username, StringComparison.OrdinalIgnoreCase)))
                        return Auth.Error(409, "username_taken", "That username is already taken.");
                    if (st.Accounts.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)))
                        return Auth.Error(409, "email_taken", "An account with this email already exists.");
                    var codeError = ServerApp.TakeAccessCode(req.accessCode);
                    if (codeError != null)
                        return Auth.Error(403, codeError, codeError == "access_code_used"
                            ? "This access code has already been used." : "This access code is not valid.");
                    var account = st.AddAccount(req.username, email, req.password);
                    return Results.Ok(new RegisterResponse { recoveryCode = account.RecoveryCode });
                }
            });

            app.MapPost("/auth/reset-password", (State st, ResetPasswordRequest req) =>
            {
                if (!AccountRules.IsValidPassword(req.newPassword)) return Auth.Error(400, "weak_password", AccountRules.PasswordHint);
                lock (st.Lock)
                {
                    var a = st.FindAccount(req.identifier);
                    if (a == null || !string.Equals(a.RecoveryCode, (req.code ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        return Auth.Error(400, "invalid_reset", "That recovery code does not match this account.");
                    a.Password = req.newPassword;
                    a.RecoveryCode = State.NewRecoveryCode();
                    st.EndSessions(a);
                    return Results.Ok(new ResetPasswordResponse { recoveryCode = a.RecoveryCode });
                }
            });
        }
    }
}
