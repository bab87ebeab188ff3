using System.Collections.Generic;

namespace AFKRaidBlocker
{
    /// <summary>
    /// Changes the entries in the player's report to the server that random events are decided on, and
    /// puts them back afterwards.
    /// </summary>
    internal sealed class ReportMask
    {
        internal const string BaseValueKey = "baseValue";

        internal const string ReadyEventsKey = "possibleEvents";

        /// <summary>The base value written while raids are held off.</summary>
        internal const string NoBase = "0";

        /// <summary>
        /// Stores each entry before it is changed, so Restore can put back the exact original text.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> before = new List<KeyValuePair<string, string>>();

        internal bool Changed => this.before.Count > 0;

        /// <summary>Removes the possible events, or sets the base value to nought, remembering what was there.</summary>
        internal void Apply(IDictionary<string, string> report, HeldOff what)
        {
            // Dropping the possible events holds off every random event; otherwise only the base
            // value is set to nought.
            if (what == HeldOff.EveryRandomEvent)
            {
                if (report.TryGetValue(ReadyEventsKey, out string ready))
                {
                    this.before.Add(new KeyValuePair<string, string>(ReadyEventsKey, ready));
                    report.Remove(ReadyEventsKey);
                }
                return;
            }

            // Already at nought is left alone and not recorded, so Changed stays false and nothing
            // is restored.
            if (report.TryGetValue(BaseValueKey, out string baseValue) && baseValue != NoBase)
            {
                this.before.Add(new KeyValuePair<string, string>(BaseValueKey, baseValue));
                report[BaseValueKey] = NoBase;
            }
        }

        /// <summary>Puts back exactly what <see cref="Apply"/> took away.</summary>
        internal void Restore(IDictionary<string, string> report)
        {
            // Walks backwards so that if one key was recorded twice, the earliest value is the one
            // left.
            for (int i = this.before.Count - 1; i >= 0; i--) report[this.before[i].Key] = this.before[i].Value;
            this.before.Clear();
        }

        /// <summary>Sets <paramref name="baseValue"/> to nought and keeps the data, unless nothing was found or
        /// every random event is to be held off, in which case the data is dropped.</summary>
        internal static bool Held(bool found, ref int baseValue, HeldOff what)
        {
            // False means the caller drops the data, so with every random event held off the
            // player is left out entirely.
            if (!found) return false;
            if (what == HeldOff.EveryRandomEvent) return false;
            baseValue = 0;
            return true;
        }
    }
}
