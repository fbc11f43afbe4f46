// Plain stand-in for the game server: arena challenges, the friendlies they become and the arena chat.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    /// <summary>A challenge one club issues; once another accepts it, it is a friendly (its Fixture).</summary>
    public sealed class ArenaChallenge
    {
        public long Id;
        public Team Home, Away;
        public DateTime At, Expires;
        public string Message = "";
        public Fixture Fixture;
    }

    public sealed class ArenaLine
    {
        public long Id;
        public Account Account;
        public string Name, TeamShort, Text;
        public DateTime At;
    }

    public sealed partial class State
    {
        public const int FriendliesPerSeason = 10, ChallengeHours = 5;

        public readonly List<ArenaChallenge> Challenges = new List<ArenaChallenge>();
        public readonly List<ArenaLine> ArenaChat = new List<ArenaLine>();
        private long _arenaSeq;
        private bool _arenaSeeded;

        public long NextArenaSeq() { return ++_arenaSeq; }

        /// <summary>The days a friendly can be set on: the next seven, at a fixed time 90 minutes
        /// into the season day, at least ten minutes ahead.</summary>
        public List<DateTime> ArenaSlots(DateTime now)
        {
            var first = DayStart(1).AddDays(Math.Floor((now - DayStart(1)).TotalDays)).AddMinutes(90);
            return Enumerable.Range(0, 8).Select(i => first.AddDays(i)).Where(at => at > now.AddMinutes(10)).Take(7).ToList();
        }

        /// <summary>The open challenges; the first look seeds a few from the season's clubs.</summary>
        public List<ArenaChallenge> OpenChallenges(DateTime now)
        {
            if (!_arenaSeeded)
            {
                _arenaSeeded = true;
                string[] notes = { "Looking for a test before the weekend.", "Any team up for a friendly?", "Come and play us!" };
                var slots = ArenaSlots(now);
                for (int i = 0; i < 3; i++)
                    Challenges.Add(new ArenaChallenge
                    {
                        Id = NextArenaSeq(), Home = Leagues[i].Divisions[0].Slots[9], At = slots[i + 1],
                        Expires = now.AddHours(ChallengeHours), Message = notes[i],
                    });
            }
            return Challenges.Where(c => c.Fixture == null && c.Expires > now).ToList();
        }

        /// <summary>A club's friendlies (accepted challenges).</summary>
        public IEnumerable<Fixture> Friendlies(Team t)
        {
            return Challenges.Where(c => c.Fixture != null && (c.Home == t || c.Away == t)).Select(c => c.Fixture);
        }

        /// <summary>A club's challenges still open and its friendlies.</summary>
        public IEnumerable<ArenaChallenge> ChallengesOf(Team t, DateTime now)
        {
            return Challenges.Where(c => (c.Home == t || c.Away == t) && (c.Fixture != null || c.Expires > now));
        }

        /// <summary>Why the club cannot play a friendly at that time (its season quota counts its
        /// open challenges and friendlies), or null.</summary>
        public string ArenaBusy(Team t, DateTime at, DateTime now)
        {
            if (ChallengesOf(t, now).Count() >= FriendliesPerSeason) return "All " + FriendliesPerSeason + " friendlies of this season are used.";
            return ChallengesOf(t, now).Any(c => c.At.Date == at.Date) ? "Your team already has a friendly that day." : null;
        }
    }
}
