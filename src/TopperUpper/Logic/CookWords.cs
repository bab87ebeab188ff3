namespace TopperUpper.Logic
{
    /// <summary>The sentences the cook stations are shown.</summary>
    internal static class CookWords
    {
        internal const string Idle = "Link chests to cook here";

        /// <summary>The station's status line: left alone, fed from chests, done food taken out, only its fuel fed, or not fed by its kind's switch.</summary>
        internal static string State(bool leftAlone, bool anyOn, bool feedsRaw, bool takesOut, bool fuelOnly)
        {
            if (leftAlone) return "Left alone";
            // Raw feeding wins over a fuel-only state in the wording.
            if (feedsRaw) return "Fed from chests; done food taken out";
            if (takesOut) return fuelOnly ? "Its fuel fed from chests; done food taken out" : "Done food taken out";
            if (fuelOnly) return "Its fuel fed from chests";
            // A station that is on but has nothing to say shows no line.
            return anyOn ? null : "Not fed (its kind's switch)";
        }
    }
}
