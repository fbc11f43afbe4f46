// Plain stand-in for the game server: club and national teams, their members, requests, lineups and chat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;

namespace GameServer
{
    /// <summary>
    /// A team: a club a player made, a seeded club of the season (it has a <see cref="Squad"/> and
    /// no members) or a nation's side (<see cref="National"/>, its id is the nation code).
    /// </summary>
    public sealed class Team
    {
        public string Id, Name, ShortName, Color1, Color2, League = "", Description = "", Motto = "", Tactic = "balanced";
        public int LogoShape;
        public DateTime CreatedAt;
        public bool National;
        public string CaptainId = "", ViceId = "";
        public readonly List<TeamMember> Members = new List<TeamMember>();
        public LineupSlotDto[] Starters = new LineupSlotDto[0];
        public string[] Subs = new string[0];
        public readonly List<JoinRequest> Requests = new List<JoinRequest>();
        public readonly List<ChatMessage> Chat = new List<ChatMessage>();
        public readonly List<TeamActivityDto> Activity = new List<TeamActivityDto>();
        public List<MatchPlayer> Squad;        // a seeded club's players
        public Division Division;              // its place in a league, set by the season
        public int Slot;
        public DateTime PlacedAt;

        public string RoleOf(string accountId)
        {
            return accountId == CaptainId ? "captain" : accountId == ViceId && ViceId != "" ? "vice" : "player";
        }

        public TeamMember Member(string accountId) { return Members.FirstOrDefault(m => m.Account.Id == accountId); }

        public void Log(string kind, string text, DateTime now)
        {
            Activity.Insert(0, new TeamActivityDto { kind = kind, text = text, createdAt = State.Iso(now) });
            if (Activity.Count > 50) Activity.RemoveAt(50);
        }
    }

    public sealed class TeamMember
    {
        public Account Account;
        public Player Player;
        public int Jersey;
        public DateTime JoinedAt;
    }

    public sealed class JoinRequest
    {
        public string Id, Message;
        public Account Account;
        public Player Player;
        public DateTime CreatedAt;
    }

    public sealed class ChatMessage
    {
        public string Id, Kind = "", AccountId = "", Name = "", Role = "", Text = "", Emote = "", ReplyToId = "", ReplyToName = "", ReplyToText = "";
        public DateTime At;
        public readonly Dictionary<string, HashSet<string>> Reactions = new Dictionary<string, HashSet<string>>();
    }

    public sealed partial class Account
    {
        public DateTime LastSeen;   // the last team, season or arena call: "online" for two minutes
    }

    public sealed partial class State
    {
        public const int MaxPlayers = 20, NationalMaxPlayers = 23;

        public static readonly string[][] TeamColors =
        {
            new[] { "#D7263D", "#F7FAFF" }, new[] { "#1E3FD9", "#F4C20D" }, new[] { "#00A85A", "#121218" }, new[] { "#F4C20D", "#14213D" },
            new[] { "#7B4FD0", "#F7FAFF" }, new[] { "#FF8A00", "#121218" }, new[] { "#2EC4F1", "#14213D" }, new[] { "#7A0019", "#F4C20D" },
            new[] { "#0B6E4F", "#F7FAFF" }, new[] { "#121218", "#D7263D" }, new[] { "#E86FA8", "#14213D" }, new[] { "#B8860B", "#121218" },
        };

        /// <summary>Clubs made by players.</summary>
        public readonly List<Team> Teams = new List<Team>();
        private readonly Dictionary<string, Team> _nationals = new Dictionary<string, Team>();
        private long _teamSeq;

        public long NextTeamSeq() { return ++_teamSeq; }

        public static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }

        public static Player ActivePlayer(Account a) { return a.Players[a.ActiveSlot - 1]; }

        /// <summary>The club team of the account's active player, or null.</summary>
        public Team TeamOf(Account a) { return TeamOf(ActivePlayer(a)); }

        public Team TeamOf(Player p) { return Teams.FirstOrDefault(t => t.Members.Any(m => m.Player == p)); }

        /// <summary>A club made by players or a seeded club of the season.</summary>
        public Team FindTeam(string id) { return Teams.FirstOrDefault(t => t.Id == id) ?? SeasonTeam(id); }

        public static string NameOf(Player p, Account a) { return p.Character?.name ?? a.Username; }

        /// <summary>The side of a nation: every player whose active character has that nationality. Its
        /// captain is the best of them until he leaves it.</summary>
        public Team NationalTeam(string code, DateTime now)
        {
            var nation = Seed.Nations.FirstOrDefault(n => n.code == code);
            if (nation == null) return null;
            if (!_nationals.TryGetValue(code, out var t))
            {
                int i = Array.IndexOf(Seed.Nations, nation);
                _nationals[code] = t = new Team
                {
                    Id = code, Name = nation.name, ShortName = code, National = true, CreatedAt = now, LogoShape = i % 6,
                    Color1 = TeamColors[i % TeamColors.Length][0], Color2 = TeamColors[i % TeamColors.Length][1],
                    Description = "The national team of " + nation.name + ": every player of the nation.",
                };
            }
            var want = Accounts.Where(a => ActivePlayer(a).Character?.nationality == code).ToList();
            t.Members.RemoveAll(m => !want.Contains(m.Account));
            foreach (var a in want)
            {
                var m = t.Member(a.Id);
                if (m == null) t.Members.Add(m = new TeamMember { Account = a, JoinedAt = now });
                m.Player = ActivePlayer(a);
            }
            if (t.Member(t.CaptainId) == null)
                t.CaptainId = t.Members.OrderByDescending(m => m.Player.Character.overall).Select(m => m.Account.Id).FirstOrDefault() ?? "";
            if (t.Member(t.ViceId) == null || t.ViceId == t.CaptainId) t.ViceId = "";
            return t;
        }

        /// <summary>The caller's club, or with national the side of his nation.</summary>
        public Team TeamFor(Caller me, bool national, DateTime now)
        {
            if (!national) return TeamOf(me.Player);
            var code = me.Player.Character?.nationality;
            return code == null ? null : NationalTeam(code, now);
        }

        public void AddChat(Team t, string kind, TeamMember from, string text, string emote, ChatMessage reply, DateTime now)
        {
            t.Chat.Add(new ChatMessage
            {
                Id = NextTeamSeq().ToString(), Kind = kind, At = now, Text = text, Emote = emote ?? "",
                AccountId = from?.Account.Id ?? "", Name = from == null ? "" : NameOf(from.Player, from.Account),
                Role = from == null ? "" : t.RoleOf(from.Account.Id),
                ReplyToId = reply?.Id ?? "", ReplyToName = reply?.Name ?? "", ReplyToText = reply == null ? "" : reply.Text.Length > 0 ? reply.Text : "[sticker]",
            });
            if (t.Chat.Count > 200) t.Chat.RemoveAt(0);
        }

        /// <summary>Drops a player from a club; the captaincy passes on, and a club left empty is gone.</summary>
        public void RemoveMember(Team t, TeamMember m, DateTime now)
        {
            t.Members.Remove(m);
            var id = m.Account.Id;
            t.Starters = t.Starters.Where(s => s.accountId != id).ToArray();
            t.Subs = t.Subs.Where(s => s != id).ToArray();
            if (t.ViceId == id) t.ViceId = "";
            if (t.Members.Count == 0)
            {
                Teams.Remove(t);
                if (t.Division != null) t.Division.Slots[t.Slot] = null;
                return;
            }
            if (t.CaptainId == id)
            {
                var next = t.Member(t.ViceId) ?? t.Members.OrderByDescending(x => x.Player.Character.overall).First();
                t.CaptainId = next.Account.Id;
                if (t.ViceId == t.CaptainId) t.ViceId = "";
                t.Log("captain", NameOf(next.Player, next.Account) + " is the new captain.", now);
            }
        }

        // ---- answers ------------------------------------------------------------

        public TeamDto TeamView(Team t, Account me, DateTime now)
        {
            var members = t.Squad != null ? t.Squad.Select(p => NpcMember(t, p)).ToArray()
                : t.Members.Select(m => MemberDto(t, m, now)).ToArray();
            var cap = t.Member(t.CaptainId);
            var vice = t.Member(t.ViceId);
            var chars = t.Members.Select(m => m.Player.Character).ToList();
            var dto = new TeamDto
            {
                id = t.Id, name = t.Name, shortName = t.ShortName, color1 = t.Color1, color2 = t.Color2, logoShape = t.LogoShape,
                league = t.League, motto = t.Motto, description = t.Description, createdAt = Iso(t.CreatedAt), tactic = t.Tactic,
                maxPlayers = t.National ? NationalMaxPlayers : MaxPlayers, myRole = t.Member(me.Id) != null ? t.RoleOf(me.Id) : "",
                captainId = t.CaptainId, captainName = cap == null ? "" : NameOf(cap.Player, cap.Account),
                viceCaptainId = t.ViceId, viceCaptainName = vice == null ? "" : NameOf(vice.Player, vice.Account),
                pendingRequests = t.Requests.Count, members = members,
                teamOverall = TeamOverall(t),
                avgOverall = members.Length == 0 ? 0f : (float)Math.Round(members.Average(m => m.overall), 1),
                lineup = new LineupDto { starters = t.Starters, subs = t.Subs },
            };
            if (chars.Count > 0)
            {
                dto.avgStats = Seed.Stats.Select((s, i) => (float)Math.Round(chars.Average(c => c.stats[i]), 1)).ToArray();
                dto.avgMaxStats = Seed.Stats.Select((s, i) => (int)Math.Round(chars.Average(c => Seed.Position(c.position).maxStats[i]))).ToArray();
            }
            return dto;
        }

        /// <summary>Team overall: the mean of its best eleven.</summary>
        public static int Overall(IEnumerable<int> overalls)
        {
            var best = overalls.OrderByDescending(o => o).Take(11).ToList();
            return best.Count == 0 ? 0 : (int)Math.Round(best.Average());
        }

        public static int TeamOverall(Team t)
        {
            return Overall(t.Squad != null ? t.Squad.Select(p => p.Overall) : t.Members.Select(m => m.Player.Character.overall));
        }

        private TeamMemberDto MemberDto(Team t, TeamMember m, DateTime now)
        {
            var c = m.Player.Character;
            int Group(string g) => (int)Math.Round(Seed.Stats.Select((s, i) => (s, i)).Where(x => x.s.group == g).Average(x => (double)c.stats[x.i]));
            return new TeamMemberDto
            {
                accountId = m.Account.Id, name = c.name, nickname = c.nickname, position = c.position, overall = c.overall,
                role = t.RoleOf(m.Account.Id), jersey = m.Jersey, nationality = c.nationality, online = now - m.Account.LastSeen < TimeSpan.FromMinutes(2),
                gender = c.gender, skinTone = c.skinTone, eyeColor = c.eyeColor, hairStyle = c.hairStyle, hairColor = c.hairColor, look = c.look,
                heightCm = c.heightCm, weightKg = c.weightKg, morale = c.morale, fitness = c.fitness, fatigue = c.fatigue,
                injuryDays = c.injuryDays, form = c.form, physical = Group("physical"), technical = Group("technical"), cognitive = Group("cognitive"),
                fills = Math.Max(1, c.proficiency?.Count(v => v >= 75f) ?? 1),
            };
        }

        private static TeamMemberDto NpcMember(Team t, MatchPlayer p)
        {
            return new TeamMemberDto
            {
                accountId = "", name = p.Name, position = p.Position, overall = p.Overall, role = "player", jersey = p.Number,
                nationality = t.Division?.League.Flag ?? "", morale = "high", fitness = "match_ready", fills = 1,
            };
        }

        public TeamListItemDto ListItem(Team t, Player me)
        {
            var cap = t.Member(t.CaptainId);
            return new TeamListItemDto
            {
                id = t.Id, name = t.Name, shortName = t.ShortName, color1 = t.Color1, color2 = t.Color2, logoShape = t.LogoShape,
                league = t.League, teamOverall = TeamOverall(t), playerCount = t.Members.Count,
                maxPlayers = MaxPlayers, motto = t.Motto, description = t.Description, captainId = t.CaptainId,
                captainName = cap == null ? "" : NameOf(cap.Player, cap.Account), createdAt = Iso(t.CreatedAt),
                myRequest = t.Requests.Any(r => r.Player == me) ? "pending" : "", isMine = t.Members.Any(m => m.Player == me),
            };
        }

        public ChatStateDto ChatView(Team t, Account me, DateTime now)
        {
            return new ChatStateDto
            {
                serverNow = Iso(now),
                online = t.Members.Where(m => now - m.Account.LastSeen < TimeSpan.FromMinutes(2))
                    .Select(m => new OnlineMemberDto { accountId = m.Account.Id, name = NameOf(m.Player, m.Account), role = t.RoleOf(m.Account.Id) }).ToArray(),
                messages = t.Chat.Skip(Math.Max(0, t.Chat.Count - 100)).Select(m => new ChatMessageDto
                {
                    id = m.Id, kind = m.Kind, accountId = m.AccountId, name = m.Name, role = m.Role, createdAt = Iso(m.At), text = m.Text,
                    emote = m.Emote, replyToId = m.ReplyToId, replyToName = m.ReplyToName, replyToText = m.ReplyToText,
                    reactions = m.Reactions.Where(r => r.Value.Count > 0)
                        .Select(r => new ReactionDto { emote = r.Key, count = r.Value.Count, mine = r.Value.Contains(me.Id) }).ToArray(),
                }).ToArray(),
            };
        }

        /// <summary>A team as a side of a match: the saved lineup (else the best eleven, a keeper
        /// first), then the bench; a seeded club plays its squad.</summary>
        public static MatchSide Side(Team t)
        {
            var side = new MatchSide { TeamId = t.Id, Name = t.Name, ShortName = t.ShortName, Color1 = t.Color1, Color2 = t.Color2 };
            if (t.Squad != null)
                side.Players = t.Squad.Select(p => new MatchPlayer { AccountId = "", Name = p.Name, Position = p.Position, Number = p.Number, Overall = p.Overall }).ToList();
            else
            {
                var order = t.Starters.Select(s => t.Member(s.accountId)).Where(m => m != null).ToList();
                if (order.Count == 0)
                {
                    var byOverall = t.Members.OrderByDescending(m => m.Player.Character.overall).ToList();
                    var keeper = byOverall.FirstOrDefault(m => m.Player.Character.position == "GK");
                    order = (keeper == null ? byOverall : new[] { keeper }.Concat(byOverall.Where(m => m != keeper))).Take(11).ToList();
                }
                var bench = t.Subs.Select(t.Member).Where(m => m != null && !order.Contains(m))
                    .Concat(t.Members.Where(m => !order.Contains(m) && !t.Subs.Contains(m.Account.Id))).Take(5);
                side.Players = order.Concat(bench).Select(m => new MatchPlayer
                {
                    AccountId = m.Account.Id, Name = m.Player.Character.name, Position = m.Player.Character.position,
                    Number = m.Jersey, Overall = m.Player.Character.overall,
                }).ToList();
            }
            side.Overall = Overall(side.Players.Take(11).Select(p => p.Overall));
            return side;
        }
    }
}
