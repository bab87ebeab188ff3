using System.Collections.Generic;

namespace TopperUpper.Loose
{
    /// <summary>
    /// A windowed count of skipped repeat ownership requests.
    /// </summary>
    /// <remarks>
    /// A window opens with its first Add; <see cref="Due"/> answers a notice once
    /// the window has run and starts over, else null. Distinct askers are counted
    /// as well. <see cref="Clear"/> discards the tally.
    /// </remarks>
    internal sealed class AskTally
    {
        internal const double Every = 60d;
        private readonly HashSet<long> askers = new HashSet<long>();
        private int count;
        private double since;

        internal int Count { get { return count; } }

        internal void Add(long asker, double now)
        {
            // The window starts at the first Add after a clear.
            if (count == 0) since = now;
            count++;
            askers.Add(asker);
        }

        // The notice to show once the window has run, else null with the window
        // kept going.
        internal string Due(double now)
        {
            // Until 60 seconds have passed since the first Add, counts and askers keep growing in
            // the same window.
            if (count == 0 || now - since < Every) return null;
            string line = string.Format(
                "Skipped {0} repeat ownership request{1} for items on the ground in the ",
                count, count == 1 ? string.Empty : "s")
                + string.Format("last minute, from {0} asker{1}, without the game's log lines for ",
                    askers.Count, askers.Count == 1 ? string.Empty : "s")
                + "them (\"Skip the log line for a repeat ownership request\"; switch it off to see each one).";
            // Showing the notice clears the count, so the next Add opens a new window.
            Clear();
            return line;
        }

        internal void Clear()
        {
            count = 0;
            askers.Clear();
        }
    }
}
