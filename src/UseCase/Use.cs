using System;
using System.Linq;
using DrareVex.Catalogue;

namespace UseCase
{
    /// <summary>
    /// One fact: something is done with the resource in a row.
    /// </summary>
    internal sealed class Use
    {
        internal string Resource = String.Empty;
        internal UseKind Kind;
        internal string Token = String.Empty;
        internal string Prefab = String.Empty;

        internal string OtherName = String.Empty;
        internal string Tool = String.Empty;
        internal int ToolOrder;
        internal int[] Levels;
        internal bool Upgrader;
        internal bool KeptLit;
        internal bool SelfUse;
        /// <summary>
        /// -1 means no amount is shown.
        /// </summary>
        internal int Amount = -1;
        /// <summary>
        /// -1 unless the row is a processing row.
        /// </summary>
        internal int PerProduct = -1;
        /// <summary>How many come out.</summary>
        internal int Makes = 1;
        internal string Station = String.Empty;
        internal string Note = String.Empty;
        internal string Season = String.Empty;
        internal bool InSeason = true;
        /// <summary>Who added it.</summary>
        internal string Mod = String.Empty;
        /// <summary>
        /// KnownBy says which check KnownKey is matched against.
        /// </summary>
        internal KnownBy KnownBy;
        /// <summary>What tells whether the player knows the row.</summary>
        internal string KnownKey = String.Empty;
        /// <summary>The key set once the boss this leads to is beaten.</summary>
        internal string BeatenKey = String.Empty;
        internal Listing Sort;
        internal int GameOrder;

        /// <summary>
        /// What makes two rows of one resource the same row.
        /// </summary>
        internal string SameAs()
        {
            // Mod, Season, SelfUse and Sort are not part of the key, so two rows that differ only
            // in those count as the same and the first one added is kept.
            return ((int)Kind) + "|" + Token + "|" + Tool + "|" + Amount + "|"
                 + (Levels == null ? String.Empty : string.Join(",", Levels.Select(l => l.ToString()).ToArray())) + "|"
                 + PerProduct + "|" + Makes + "|" + Station + "|" + Note;
        }
    }
}
