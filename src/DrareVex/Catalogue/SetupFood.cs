using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DrareVex.Catalogue
{
    /// <summary>
    /// A span over one food stat: hp, stamina or eitr. A missing end is open ended: from 100 and up, for example.
    /// Both ends in, both ends may repeat, and none at all is no span, which is the default.
    /// </summary>
    internal readonly struct StatSpan : IEquatable<StatSpan>
    {
        internal readonly int? From;
        internal readonly int? To;

        internal StatSpan(int? from, int? to)
        {
            this.From = from;
            this.To = to;
        }

        /// <summary>You named at least one end.</summary>
        internal bool Given => this.From != null || this.To != null;

        /// <summary>Whether the value lies within the named ends.</summary>
        internal bool Holds(float value) => (this.From == null || value >= (float)this.From) && (this.To == null || value <= (float)this.To);

        /// <summary>
        /// Valid bounds each end to 0 through MaxStat, but does not require From to be at most To;
        /// such a span holds for no value.
        /// </summary>
        internal bool Valid => In(this.From) && In(this.To);

        private static bool In(int? end) => end == null || (end >= 0 && end <= SetupFood.MaxStat);

        internal string Token() => Number(this.From) + "-" + Number(this.To);

        private static string Number(int? end) => end == null ? string.Empty : ((int)end).ToString(CultureInfo.InvariantCulture);

        internal static bool TryParse(string token, out StatSpan span)
        {
            span = default;

            int dash = token?.IndexOf('-') ?? -1;
            // A second dash is refused, so a sign on either end cannot be written; the one dash
            // always splits the two ends.
            if (dash < 0 || token.IndexOf('-', dash + 1) >= 0)
                return false;

            int? from;
            int? to;
            // Each end may be empty, but not both: "-" alone is refused, since a span with neither
            // end is the default and is never written.
            if (!TryEnd(token.Substring(0, dash), out from) || !TryEnd(token.Substring(dash + 1), out to) || (from == null && to == null))
                return false;

            span = new StatSpan(from, to);
            return true;
        }

        private static bool TryEnd(string text, out int? end)
        {
            end = null;
            if (text.Length == 0)
                return true;
            // Five or more digits are refused before summing, so value never passes 9999 and the
            // int cannot overflow; leading zeros still count, so "0100" reads as 100.
            if (text.Length > 4)
                return false;

            int value = 0;
            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                    return false;
                value = value * 10 + (c - '0');
            }
            end = value;
            return value <= SetupFood.MaxStat;
        }

        /// <summary>For the picker's reading of this span.</summary>
        internal string Words()
        {
            if (this.From != null && this.To != null)
                return this.From == this.To ? Number(this.From) : Number(this.From) + " to " + Number(this.To);
            if (this.From != null)
                return Number(this.From) + " or more";
            return this.To != null ? "up to " + Number(this.To) : string.Empty;
        }

        public bool Equals(StatSpan other) => this.From == other.From && this.To == other.To;

        public override bool Equals(object obj) => obj is StatSpan other && Equals(other);

        /// <summary>
        /// Null ends hash as -1, which no parsed end can be, so an open end and an end of 0 hash
        /// apart. The hash is 10007 * From + To, so 5-10 gives 50045.
        /// </summary>
        public override int GetHashCode() => (this.From ?? -1) * 10007 + (this.To ?? -1);
    }

    /// <summary>
    /// A food option: a kind of food and the stat spans it must give, with the biomes those foods come from.
    /// Nothing but foods in Ready to Eat qualifies.
    /// </summary>
    internal sealed class SetupFood
    {
        /// <summary>The cap a typed HP, stamina or eitr end may carry.</summary>
        internal const int MaxStat = 9999;

        internal const int Strength = 4;

        internal const string Sign = "food:";
        internal const string Family = "Food";
        internal const string Member = "Ready to Eat";
        internal const string Dishes = "Prepared Dishes";
        internal const string Simple = "Simple Foods";

        private const char FieldSeparator = ';';
        private const char BiomeSeparator = ',';

        internal FoodMaking Making;
        internal StatSpan Health;
        internal StatSpan Stamina;
        internal StatSpan Eitr;
        internal readonly List<string> Biomes = new List<string>();

        internal SetupFood Copy()
        {
            // StatSpan is a readonly struct, so copying the fields is enough; only the biome list
            // needs a new list.
            var result = new SetupFood { Making = this.Making, Health = this.Health, Stamina = this.Stamina, Eitr = this.Eitr };
            result.Biomes.AddRange(this.Biomes);
            return result;
        }

        /// <summary>Whether one food item matches this option's kind and stat spans.</summary>
        internal bool Covers(ItemHome home, ItemFacts facts)
        {
            // Only items in Food under Ready to Eat qualify, whatever the kind; Any then takes
            // both preparations.
            if (home == null || facts == null || home.Family != Family || home.Section != Member)
                return false;
            switch (this.Making)
            {
                case FoodMaking.PreparedDishes:
                    if (home.Preparation != Dishes) return false;
                    break;
                case FoodMaking.SimpleFoods:
                    if (home.Preparation != Simple) return false;
                    break;
            }
            return this.Health.Holds(facts.Health) && this.Stamina.Holds(facts.Stamina) && this.Eitr.Holds(facts.Eitr);
        }

        /// <summary>Whether a biome fits this option, treating a Setup that names none as naming all of them.</summary>
        internal bool From(string biome, bool inSetupBiomes) => this.Biomes.Count > 0 ? this.Biomes.Contains(biome) : inSetupBiomes;

        /// <summary>Something this can state and read back: a known flavor, stat bounds in range, biome names free of the separators.</summary>
        internal bool Writable
        {
            get
            {
                // Enum.IsDefined guards against a cast integer that Token would flatten to "any".
                if (!Enum.IsDefined(typeof(FoodMaking), this.Making) || !this.Health.Valid || !this.Stamina.Valid || !this.Eitr.Valid)
                    return false;
                var taken = new HashSet<string>(StringComparer.Ordinal);
                foreach (string biome in this.Biomes)
                    if (!CleanBiome(biome) || !taken.Add(biome))
                        return false;
                return true;
            }
        }

        /// <summary>
        /// The separators, plus '|', ':' and '=', are kept out of names so a written token splits
        /// back into the same fields.
        /// </summary>
        internal static bool CleanBiome(string biome) => !string.IsNullOrEmpty(biome) && biome.IndexOfAny(new[] { '|', FieldSeparator, BiomeSeparator, ':', '=' }) < 0;

        /// <summary>
        /// The only order ever written: making, biomes, then health, stamina, eitr. The biomes are written sorted as the mod
        /// lists them; they come back into a set, where the order means nothing.
        /// </summary>
        internal string Token(bool withBiomes = true)
        {
            var sb = new StringBuilder(Sign);
            // Any value other than the two named kinds is written as "any", so check Writable
            // first or an unknown kind comes back as Any.
            sb.Append("p=").Append(this.Making == FoodMaking.PreparedDishes ? "dish" : this.Making == FoodMaking.SimpleFoods ? "simple" : "any");
            // With no biomes the field is left out, and From then defers to the setup's own
            // biomes.
            if (withBiomes && this.Biomes.Count > 0)
            {
                var sorted = new List<string>(this.Biomes);
                sorted.Sort(ItemPicks.CompareBiomes);
                sb.Append(FieldSeparator).Append("b=").Append(string.Join(BiomeSeparator.ToString(), sorted));
            }
            // Only named spans are written, matching TryParse, which refuses a span with neither
            // end. Health 100 and up writes "hp=100-".
            if (this.Health.Given) sb.Append(FieldSeparator).Append("hp=").Append(this.Health.Token());
            if (this.Stamina.Given) sb.Append(FieldSeparator).Append("st=").Append(this.Stamina.Token());
            if (this.Eitr.Given) sb.Append(FieldSeparator).Append("ei=").Append(this.Eitr.Token());
            return sb.ToString();
        }

        internal static bool TryParse(string body, Func<string, string> biomeOf, out SetupFood food)
        {
            food = null;
            if (body == null || !body.StartsWith(Sign, StringComparison.Ordinal))
                return false;

            var result = new SetupFood();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string field in body.Substring(Sign.Length).Split(FieldSeparator))
            {
                int equals = field.IndexOf('=');
                // An empty field, such as one left by a trailing or doubled separator, has no '='
                // and fails the parse; so does a field that starts with '='.
                if (equals <= 0)
                    return false;
                string key = field.Substring(0, equals);
                string value = field.Substring(equals + 1);
                // A key given twice fails the whole parse rather than letting the later value win.
                if (!seen.Add(key))
                    return false;
                switch (key)
                {
                    case "p":
                        if (value == "any") result.Making = FoodMaking.Any;
                        else if (value == "dish") result.Making = FoodMaking.PreparedDishes;
                        else if (value == "simple") result.Making = FoodMaking.SimpleFoods;
                        else return false;
                        break;
                    case "b":
                        foreach (string raw in value.Split(BiomeSeparator))
                        {
                            // Both the written name and the resolved one must be non-empty and free of the separators.
                            string mapped = biomeOf == null ? raw : biomeOf(raw);
                            // The raw name is checked as well as the mapped one, so a token whose
                            // text would split wrongly is refused even when biomeOf maps it to a
                            // valid name.
                            if (!CleanBiome(raw) || !CleanBiome(mapped))
                                return false;
                            // A biome named twice, or two written names that map to one biome, is
                            // kept once, so Writable holds for what was read.
                            if (!result.Biomes.Contains(mapped))
                                result.Biomes.Add(mapped);
                        }
                        break;

                    case "hp":
                        if (!StatSpan.TryParse(value, out result.Health)) return false;
                        break;
                    case "st":
                        if (!StatSpan.TryParse(value, out result.Stamina)) return false;
                        break;
                    case "ei":
                        if (!StatSpan.TryParse(value, out result.Eitr)) return false;
                        break;
                    default:
                        return false;
                }
            }
            // The making field is required, while biomes and every stat are optional; an absent
            // stat stays the default span, which holds for any value.
            if (!seen.Contains("p"))
                return false;
            food = result;
            return true;
        }

        /// <summary>The noun naming what the option is: the type, else plain Foods.</summary>
        internal string Kind => this.Making == FoodMaking.PreparedDishes ? Dishes : this.Making == FoodMaking.SimpleFoods ? Simple : "Foods";

        /// <summary>The stats you named, each one with its span, for the picker's reading of this option.</summary>
        internal string StatWords()
        {
            var parts = new List<string>();
            if (this.Health.Given) parts.Add("Health " + this.Health.Words());
            if (this.Stamina.Given) parts.Add("Stamina " + this.Stamina.Words());
            if (this.Eitr.Given) parts.Add("Eitr " + this.Eitr.Words());
            return string.Join(", ", parts);
        }

        /// <summary>Kind, then the biomes, then the stats: for the counter hover and the range entry's reading of the setup.</summary>
        internal string Describe(IEnumerable<string> setupBiomes = null)
        {
            var sb = new StringBuilder(this.Kind);
            // The option's own biomes win; with none, the setup's are shown, and with neither the
            // biome part is left out.
            var biomes = new List<string>(this.Biomes.Count > 0 ? this.Biomes : setupBiomes ?? new string[0]);
            if (biomes.Count > 0)
            {
                biomes.Sort(ItemPicks.CompareBiomes);
                sb.Append(" · ").Append(string.Join(", ", biomes));
            }
            string stats = this.StatWords();
            if (stats.Length > 0)
                sb.Append(" · ").Append(stats);
            return sb.ToString();
        }
    }
}
