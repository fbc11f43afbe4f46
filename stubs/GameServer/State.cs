// Plain stand-in for the game server: everything it keeps, in memory, behind one lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Game.Contracts;

namespace GameServer
{
    /// <summary>
    /// The whole server state. Take <see cref="Lock"/> around every read or write. Route groups
    /// that keep more (teams, mail, …) add their collections in a partial file of their own.
    /// </summary>
    public sealed partial class State
    {
        public const int AccessSeconds = 900;
        public const int SlotCount = 3;   // slot 1 is free, the others open with a Player Kit each
        public const int StartCoins = 1000;

        public readonly object Lock = new object();
        public readonly List<Account> Accounts = new List<Account>();

        private readonly Dictionary<string, Session> _refresh = new Dictionary<string, Session>();
        private readonly Dictionary<string, AccessToken> _access = new Dictionary<string, AccessToken>();

        /// <summary>By username or email, ignoring case.</summary>
        public Account FindAccount(string identifier)
        {
            var id = (identifier ?? "").Trim();
            return Accounts.FirstOrDefault(a => string.Equals(a.Username, id, StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(a.Email, id, StringComparison.OrdinalIgnoreCase));
        }

        public Account FindAccountById(string accountId)
        {
            return Accounts.FirstOrDefault(a => a.Id == accountId);
        }

        public Account AddAccount(string username, string email, string password)
        {
            var a = new Account
            {
                Id = Guid.NewGuid().ToString("N"),
                Username = username,
                Email = email,
                Password = password,
                RecoveryCode = NewRecoveryCode(),
            };
            for (int i = 0; i < SlotCount; i++) a.Players[i] = new Player { Slot = i + 1 };
            Accounts.Add(a);
            return a;
        }

        /// <summary>Login: a new session on the account's last played slot.</summary>
        public AuthResponse OpenSession(Account a)
        {
            return Issue(new Session { Account = a, Slot = a.ActiveSlot });
        }

        /// <summary>Rotates the refresh token; the session keeps its selected slot.</summary>
        public AuthResponse Refresh(string refreshToken)
        {
            if (refreshToken == null || !_refresh.TryGetValue(refreshToken, out var s)) return null;
            _refresh.Remove(refreshToken);
            return Issue(s);
        }

        /// <summary>Selects a slot for the session behind an access token and returns a new access
        /// token for it; the refresh token stays the same.</summary>
        public string SelectSlot(Session s, int slot)
        {
            s.Slot = slot;
            s.Account.ActiveSlot = slot;
            return NewAccess(s);
        }

        public void EndSession(string refreshToken)
        {
            if (refreshToken != null && _refresh.TryGetValue(refreshToken, out var s)) End(x => x == s);
        }

        public void EndSessions(Account a)
        {
            End(s => s.Account == a);
        }

        /// <summary>The live session behind an access token, or null.</summary>
        public Session FindAccess(string token)
        {
            if (token == null || !_access.TryGetValue(token, out var t)) return null;
            return t.Expires > DateTime.UtcNow ? t.Session : null;
        }

        private AuthResponse Issue(Session s)
        {
            s.RefreshToken = NewToken();
            _refresh[s.RefreshToken] = s;
            return new AuthResponse
            {
                accessToken = NewAccess(s),
                refreshToken = s.RefreshToken,
                expiresInSeconds = AccessSeconds,
                account = s.Account.ToDto(),
            };
        }

        private string NewAccess(Session s)
        {
            var token = NewToken();
            _access[token] = new AccessToken { Session = s, Expires = DateTime.UtcNow.AddSeconds(AccessSeconds) };
            return token;
        }

        private void End(Func<Session, bool> match)
        {
            foreach (var k in _refresh.Where(kv => match(kv.Value)).Select(kv => kv.Key).ToList()) _refresh.Remove(k);
            foreach (var k in _access.Where(kv => match(kv.Value.Session)).Select(kv => kv.Key).ToList()) _access.Remove(k);
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        }

        /// <summary>XXXX-XXXX-XXXX-XXXX of capital letters and digits.</summary>
        public static string NewRecoveryCode()
        {
            var raw = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 16);
            return string.Join("-", raw.Substring(0, 4), raw.Substring(4, 4), raw.Substring(8, 4), raw.Substring(12, 4));
        }

        private sealed class AccessToken
        {
            public Session Session;
            public DateTime Expires;
        }
    }

    /// <summary>One login: the account and the player slot it has selected.</summary>
    public sealed class Session
    {
        public Account Account;
        public int Slot;
        public string RefreshToken;
    }

    public sealed partial class Account
    {
        public string Id;
        public string Username;
        public string Email;
        public string Password;
        public string RecoveryCode;
        public int ActiveSlot = 1;
        public int KitsBought;   // Player Kits are account-wide; the store adds them
        public bool Disabled;    // banned by the operators: game calls answer account_disabled
        public readonly Player[] Players = new Player[State.SlotCount];
        public SettingsDto Settings = new SettingsDto
        {
            volume = 1f, musicVolume = 0.6f, sfxVolume = 0.8f, crowdVolume = 0.7f,
            musicOn = true, sfxOn = true, crowdOn = true, notifySound = true, fullscreen = true,
        };

        /// <summary>Slot n (n ≥ 2) opens with the (n-1)th Player Kit bought.</summary>
        public bool IsUnlocked(int slot) { return slot == 1 || slot - 1 <= KitsBought; }

        /// <summary>Kits bought and not yet spent on a player in slot 2 or 3.</summary>
        public int KitsAvailable { get { return KitsBought - Players.Count(p => p.Slot > 1 && p.Character != null); } }

        public AccountDto ToDto()
        {
            return new AccountDto { accountId = Id, username = Username, hasCharacter = Players[ActiveSlot - 1].Character != null };
        }
    }

    /// <summary>One player slot: its own character, draft, coins and licence.</summary>
    public sealed partial class Player
    {
        public int Slot;
        public CharacterDto Character;
        public DraftDto Draft;
        public int Coins = State.StartCoins;
        public bool HasTeamLicense;
    }
}
