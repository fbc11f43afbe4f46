// Plain stand-in for the game server: what training, the locker and the store keep for each player,
// and the game day that sessions and recovery follow.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Game.Core;

namespace GameServer
{
    public sealed partial class State
    {
        private readonly DateTime _dayZero = DateTime.UtcNow;
        public int DevDays;   // days added by POST /dev/advance-day

        /// <summary>The game day: one real day per day since the server started, plus the dev days.</summary>
        public int Day(DateTime now) { return 1 + (int)(now - _dayZero).TotalDays + DevDays; }
    }

    public sealed partial class Player
    {
        public readonly PlayerTraining Training = new PlayerTraining();
    }

    /// <summary>One player's sessions, condition points, playstyles, personality drift, kits and cosmetics.</summary>
    public sealed class PlayerTraining
    {
        public int Day;                       // the game day this player was last brought up to
        public int SessionsUsed;              // sessions started on that day
        public TrainingRun Running;
        public bool JustCompleted;            // reported once by the next state read
        public float Morale = PlayerCondition.StartMoralePoints, Fitness = PlayerCondition.StartFitnessPoints, Experience;
        public int PositionKits, VisaKits, MakeupKits;
        public readonly HashSet<string> Styles = new HashSet<string>();                     // owned playstyle ids
        public readonly Dictionary<string, float> StyleProgress = new Dictionary<string, float>();
        public readonly HashSet<string> Items = new HashSet<string>();                      // owned cosmetics
        public readonly Dictionary<string, string> Worn = new Dictionary<string, string>(); // slot → item id
        public float[] Axes;                  // personality axes, set from the personality at first use
        public string Leading;                // the candidate in reach at the last day's end, or null
        public int Held, Cooldown;            // days it has led; days until another switch may happen
        public DateTime SwitchedAt = DateTime.UtcNow;
        public readonly List<(int Day, float[] Delta, string Source, string Text)> Nudges = new List<(int, float[], string, string)>();
        public readonly List<PersonalitySwitchDto> Switches = new List<PersonalitySwitchDto>();
    }

    /// <summary>A session under way: what it will do is worked out at the start and applied at the end.</summary>
    public sealed class TrainingRun
    {
        public string Id;
        public string[] Modules;
        public DateTime Start, End;
        public TrainingOutcome Outcome;
    }

    public sealed class TrainingOutcome
    {
        public TrainingReportDto Report;
        public float[] Stats;
        public float Fatigue, Stress, Morale, Fitness, Experience;
        public float[] Proficiency;
        public string StyleId;
        public float StyleProgress;
        public float[] Axes;
        public string AxesText;
    }
}
