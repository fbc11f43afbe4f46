/*
 * Serializable data contracts for training: the current training state with an optional running
 * session, a request that lists module ids, the catalogue of categories and modules, and the
 * report of stat and condition changes. None of the types holds logic. All fields are public, and
 * a new instance leaves strings and arrays null and numbers zero.
 */
using System;

namespace Game.Contracts
{
    // Training sessions, their catalogue and reports.
    [Serializable]
    public class TrainingStateDto
    {
        public bool canTrain;
        public CharacterDto character;
        public int day;
        public bool devMode;
        public int injuryDays;
        public bool justCompleted;
        public string reason;
        /// <summary>
        /// If no session is set, running stays null, so a reader must check it before use.
        /// </summary>
        public TrainingSessionDto running;
        public string serverNow;
        /// <summary>
        /// sessionsUsed and sessionsMax are separate ints, and nothing here keeps the used count at
        /// or below the maximum.
        /// </summary>
        public int sessionsMax;
        public int sessionsUsed;
        public int unreadMessages;
    }

    [Serializable]
    public class TrainingSessionDto
    {
        public string endsAt;
        public string id;
        /// <summary>
        /// Modules are named by string id, both here and in TrainingRequest.
        /// </summary>
        public string[] modules;
        public string startedAt;
    }

    [Serializable]
    public class TrainingRequest
    {
        public string[] modules;
    }

    [Serializable]
    public class TrainingCatalogDto
    {
        public TrainingCategoryDto[] categories;
        public TrainingModuleDto[] modules;
        /// <summary>
        /// modulesPerSession is an int and slotEfficiency is a float array, and their lengths are
        /// not tied here.
        /// </summary>
        public int modulesPerSession;
        public float[] slotEfficiency;
    }

    [Serializable]
    public class TrainingCategoryDto
    {
        public string color;
        public string id;
        public string label;
        public bool special;
    }

    [Serializable]
    public class TrainingModuleDto
    {
        /// <summary>
        /// Each module lists the attributes it affects as pairs of a key and a float weight.
        /// </summary>
        public TrainingAttributeDto[] attributes;
        public string category;
        public string color;
        public string description;
        public string displayName;
        public int duration;
        public float exp;
        public float fatigue;
        public float fitness;
        public string fullName;
        public string id;
        public string intensity;
        public string kind;
        public string level;
        public float morale;
        public string motif;
        public string shortName;
        public bool special;
        public float stress;
    }

    [Serializable]
    public class TrainingAttributeDto
    {
        public string key;
        public float weight;
    }

    [Serializable]
    public class TrainingReportDto
    {
        /// <summary>
        /// Condition changes and stat changes have the same before, after and delta fields but are
        /// told apart by name and label.
        /// </summary>
        public ConditionChangeDto[] condition;
        public float focusAfter;
        public float focusBefore;
        public string focusKind;
        public float focusLimit;
        public string focusName;
        public bool focusUnlocked;
        public bool injured;
        public float injuryChance;
        public int injuryDays;
        public string injuryModule;
        public ModuleReportDto[] modules;
        public int overallAfter;
        public int overallBefore;
        public bool special;
        public StatDeltaDto[] statChanges;
        public int totalMinutes;
        public string[] warnings;
    }

    [Serializable]
    public class ModuleReportDto
    {
        public string color;
        /// <summary>
        /// The per-module efficiency is an int percent, while the catalogue's slotEfficiency
        /// entries are floats.
        /// </summary>
        public int efficiencyPercent;
        public StatDeltaDto[] gains;
        public string name;
        public bool skipped;
    }

    [Serializable]
    public class StatDeltaDto
    {
        public float after;
        public float before;
        /// <summary>
        /// delta is stored beside before and after, not computed from them here.
        /// </summary>
        public float delta;
        public string label;
    }

    [Serializable]
    public class ConditionChangeDto
    {
        public float after;
        public float before;
        public float delta;
        public string name;
    }
}
