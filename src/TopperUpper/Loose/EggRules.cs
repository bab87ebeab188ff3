using System;

namespace TopperUpper.Loose
{
    /// <summary>
    /// An egg's kind, <see cref="Reach"/> for a chest trip, and the laid test.
    /// </summary>
    /// <remarks>Pure: no game calls.</remarks>
    internal static class EggRules
    {
        internal const string HenPrefab = "ChickenEgg";
        internal const string AsksvinPrefab = "AsksvinEgg";

        // The kind of one egg; an egg that does not hatch is never "the hen's" or
        // "the asksvin's".
        internal static EggKind KindOf(bool canHatch, string prefab)
        {
            // Anything that cannot hatch is EggKind.None, so Reach gives it the loose setting.
            if (!canHatch) return EggKind.None;
            if (prefab == HenPrefab) return EggKind.Hen;
            if (prefab == AsksvinPrefab) return EggKind.Asksvin;
            return EggKind.Other;
        }

        // The reach for a trip that may put the item into a chest: the loose
        // setting when eggs do not go into chests or the item is no egg; the
        // hen's or asksvin's range when set above zero, capped at most; else the
        // eggs setting.
        internal static float Reach(bool eggsOn, EggKind kind, float loose, float eggs,
            float hen, float asksvin, float most)
        {
            if (!eggsOn || kind == EggKind.None) return loose;
            float creature = kind == EggKind.Asksvin ? asksvin : (kind == EggKind.Hen ? hen : 0f);
            // A creature range of zero or less falls back to the eggs setting; e.g. a hen range of
            // 300 with most 250 gives 250.
            if (creature > 0f) return Math.Min(creature, most);
            return eggs;
        }

        // Whether an egg is kept out of a box for not being laid, when only laid
        // ones may go.
        internal static bool NotLaid(bool onlyLaid, bool laidMark) { return onlyLaid && !laidMark; }
    }
}
