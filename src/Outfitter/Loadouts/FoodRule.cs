using System;
using System.Collections.Generic;

namespace Outfitter.Loadouts
{
    /// <summary>How a food slot chooses: by the foods' stats or from a list of foods.</summary>
    internal enum FoodMode { ByStats, FromList }

    /// <summary>Whether a slot wants the most or the least of its stat.</summary>
    internal enum FoodPrefer { Most, Least }

    /// <summary>The stat a slot prefers by; All adds the three together. The order is used as an index.</summary>
    internal enum FoodStat { Health, Stamina, Eitr, All }

    /// <summary>What comes first for a slot: the food it prefers by its stat, or a food that fills its count.</summary>
    internal enum FoodFirst { Stat, Amount }

    /// <summary>A range a stat must be in; a missing end is open.</summary>
    internal readonly struct FoodRange
    {
        internal FoodRange(int? from, int? to)
        {
            From = from;
            To = to;
        }

        internal int? From { get; }
        internal int? To { get; }

        /// <summary>Whether either end is set.</summary>
        internal bool Given => From.HasValue || To.HasValue;

        internal bool Holds(float value) => (!From.HasValue || value >= From.Value) && (!To.HasValue || value <= To.Value);
    }

    /// <summary>What a food slot may take, and which of those it prefers.</summary>
    internal sealed class FoodRule
    {
        /// <summary>The most foods a list may hold, and the highest bound a range may have.</summary>
        internal const int MostFoods = 64;
        internal const int MostBound = 9999;

        internal FoodMode Mode = FoodMode.ByStats;
        internal FoodStat Of = FoodStat.All;
        internal FoodPrefer Prefer = FoodPrefer.Most;
        internal FoodFirst First = FoodFirst.Stat;
        internal List<string> Foods = new List<string>();
        internal FoodRange Health;
        internal FoodRange Stamina;
        internal FoodRange Eitr;

        /// <summary>Any food, the one with the most of all three stats first.</summary>
        internal static FoodRule AnyFood() => new FoodRule();

        /// <summary>Only the one food.</summary>
        internal static FoodRule OnlyThis(string prefab)
        {
            FoodRule rule = new FoodRule { Mode = FoodMode.FromList };
            rule.Foods.Add(prefab);
            return rule;
        }

        internal FoodRule Clone()
        {
            FoodRule copy = (FoodRule)MemberwiseClone();
            copy.Foods = new List<string>(Foods);
            return copy;
        }

        internal bool SameAs(FoodRule other)
        {
            if (other == null) return false;
            if (Mode != other.Mode || Of != other.Of || Prefer != other.Prefer || First != other.First) return false;
            if (!Same(Health, other.Health) || !Same(Stamina, other.Stamina) || !Same(Eitr, other.Eitr)) return false;
            if (Foods.Count != other.Foods.Count) return false;
            for (int i = 0; i < Foods.Count; i++) if (Foods[i] != other.Foods[i]) return false;
            return true;
        }

        private static bool Same(FoodRange a, FoodRange b) => a.From == b.From && a.To == b.To;

        internal FoodRange RangeOf(FoodStat stat)
        {
            switch (stat)
            {
                case FoodStat.Health: return Health;
                case FoodStat.Stamina: return Stamina;
                case FoodStat.Eitr: return Eitr;
                default: return default;
            }
        }

        internal void SetRange(FoodStat stat, FoodRange range)
        {
            switch (stat)
            {
                case FoodStat.Health: Health = range; break;
                case FoodStat.Stamina: Stamina = range; break;
                case FoodStat.Eitr: Eitr = range; break;
            }
        }

        /// <summary>The stat a rule prefers by when its mode changes: by stats, the first stat given a range; else all three.</summary>
        internal FoodStat StartingStat()
        {
            if (Mode == FoodMode.ByStats)
            {
                if (Health.Given) return FoodStat.Health;
                if (Stamina.Given) return FoodStat.Stamina;
                if (Eitr.Given) return FoodStat.Eitr;
            }
            return FoodStat.All;
        }

        /// <summary>Why the rule can't be kept, in the player's words, or null when it can.</summary>
        internal string WhyNotValid()
        {
            if (!Enum.IsDefined(typeof(FoodMode), Mode) || !Enum.IsDefined(typeof(FoodStat), Of)
                || !Enum.IsDefined(typeof(FoodPrefer), Prefer) || !Enum.IsDefined(typeof(FoodFirst), First))
                return "the food slot's rule isn't one Outfitter knows.";
            foreach (FoodStat stat in new[] { FoodStat.Health, FoodStat.Stamina, FoodStat.Eitr })
            {
                FoodRange range = RangeOf(stat);
                if (range.From < 0 || range.To < 0 || range.From > MostBound || range.To > MostBound)
                    return "a food slot's " + stat + " must be from 0 to " + MostBound + ".";
                if (range.From.HasValue && range.To.HasValue && range.From.Value > range.To.Value)
                    return "a food slot's lowest " + stat + " is above its highest.";
            }
            if (Foods.Count > MostFoods) return "a food slot's list holds at most " + MostFoods + " foods.";
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string food in Foods)
            {
                if (Text.PrefabName(food) == null) return "a food slot's list names something that isn't a food.";
                if (!seen.Add(food)) return "a food slot's list names a food twice.";
            }
            return null;
        }

        /// <summary>The rule in a few words, each food named by <paramref name="foodName"/>.</summary>
        internal string Describe(Func<string, string> foodName)
        {
            string prefers = (Prefer == FoodPrefer.Least ? "the least " : "the most ") + (Of == FoodStat.All ? "of all three stats" : Of.ToString());
            if (Mode == FoodMode.FromList)
            {
                if (Foods.Count == 0) return "no food ticked";
                List<string> names = new List<string>();
                foreach (string food in Foods) names.Add(foodName != null ? foodName(food) : food);
                return Foods.Count == 1 ? "only " + names[0] : "one of " + string.Join(", ", names) + ", " + prefers;
            }
            List<string> ranges = new List<string>();
            foreach (FoodStat stat in new[] { FoodStat.Health, FoodStat.Stamina, FoodStat.Eitr })
            {
                FoodRange range = RangeOf(stat);
                if (!range.Given) continue;
                ranges.Add(stat + (range.From.HasValue && range.To.HasValue ? " " + range.From + " to " + range.To
                    : range.From.HasValue ? " at least " + range.From : " at most " + range.To));
            }
            return (ranges.Count == 0 ? "any food" : "a food with " + string.Join(", ", ranges)) + ", " + prefers;
        }
    }
}
