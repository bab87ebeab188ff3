/*
 * Holds the starting values a few named sections get, looked up by exact, case-sensitive name. Any
 * other name, or null, gets one shared instance with every field at its default and both numbers
 * at -1.
 */
using System;
using System.Collections.Generic;

namespace MapViewRules
{
    // The defaults a section starts with; sections not listed follow the rest.
    internal sealed class SectionDefaults
    {
        /// <summary>
        /// Every unlisted name gets this same object, so changing its fields changes them for all
        /// of those callers.
        /// </summary>
        private static readonly SectionDefaults Follows = new SectionDefaults();

        /// <summary>
        /// Each entry differs from Follows only in the fields it sets; the rest keep their defaults
        /// and -1.
        /// </summary>
        private static readonly Dictionary<string, SectionDefaults> Own = new Dictionary<string, SectionDefaults>(StringComparer.Ordinal)
        {
            ["Chests"] = new SectionDefaults { LargeIconsPast = 30, LargeNamesPast = 10 },
            ["Dungeons"] = new SectionDefaults { LargeIconsPast = 30, LargeNamesPast = 20 },
            ["Lore stones"] = new SectionDefaults { LargeIconsPast = 20, LargeNamesPast = 10 },
            ["Ore"] = new SectionDefaults { LargeIconsPast = 20, LargeNamesPast = 10 },
            ["Runestones"] = new SectionDefaults { LargeIconsPast = 20, LargeNamesPast = 10 },
            ["Spawners"] = new SectionDefaults { LargeIconsPast = 30, LargeNamesPast = 20 },
            ["Pickables"] = new SectionDefaults { LargeShow = Shown.Show, LargeNames = Shown.Show, LargeIconsPast = 10, LargeNamesPast = 0 },
            ["Pickables - Berries"] = new SectionDefaults { LargeShow = Shown.Show, LargeNames = Shown.Show, LargeIconsPast = 10, LargeNamesPast = 0 },
            ["Override - Boar"] = new SectionDefaults { LargeIconsPast = 10, LargeNamesPast = 10, MinimapShow = Shown.Hide },
            ["Override - Lox"] = new SectionDefaults { LargeIconsPast = 10, LargeNamesPast = 10, MinimapShow = Shown.Hide },
            ["Override - Wolf"] = new SectionDefaults { LargeIconsPast = 10, LargeNamesPast = 10, MinimapShow = Shown.Hide },
            ["Override - Cloudberry"] = new SectionDefaults { MinimapShow = Shown.Hide },
        };

        internal Shown LargeShow;
        internal Shown LargeNames;
        internal Shown MinimapShow;
        /// <summary>
        /// -1 is what Follows and entries without a number carry, which is distinct from the 0 the
        /// Pickables entries give for names.
        /// </summary>
        internal int LargeIconsPast = -1;
        internal int LargeNamesPast = -1;

        internal static SectionDefaults For(string part)
        {
            SectionDefaults defaults;
            // null is checked first because Dictionary.TryGetValue throws on a null key.
            if (part == null || !Own.TryGetValue(part, out defaults))
            {
                return Follows;
            }
            return defaults;
        }
    }
}
