using System.Collections.Generic;

namespace SousChef
{
    /// <summary>One recipe's use: whether it counts, and its resources.</summary>
    internal sealed class RecipeUse
    {
        internal bool Enabled = true;
        internal IList<string> Resources = System.Array.Empty<string>();
    }

    /// <summary>
    /// One conversion: its kind, its station and what it turns into what.
    /// </summary>
    internal sealed class ConversionUse
    {
        internal UseKind Kind;

        internal string Station = string.Empty;
        internal string From = string.Empty;
        internal string To = string.Empty;
    }

    /// <summary>
    /// How often a food is used raw and cooked; on when the cooked uses are at least the raw ones.
    /// </summary>
    internal sealed class FoodVerdict
    {
        /// <summary>
        /// A tie counts as on, for example 2 raw and 2 cooked uses.
        /// </summary>
        internal bool On => CookedUses >= RawUses;
        internal int RawUses, CookedUses;
        internal string Raw = string.Empty;

        internal List<string> Cooked = new List<string>();
    }
}
