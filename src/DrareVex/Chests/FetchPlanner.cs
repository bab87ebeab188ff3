/*
 * Turns wanted counts into takes, each naming a source index, a key and an amount, and fills every
 * want from the sources in list order. PlanLevelsFirst first plans the keys that ChestStock.Parse
 * gives a level for. It then plans the rest against copies of the sources lowered by what that
 * first pass took, so the two passes don't count the same stock twice.
 */
using System.Collections.Generic;

namespace DrareVex.Chests
{
    internal static class FetchPlanner
    {
        internal readonly struct Take
        {
            internal readonly int Source;
            internal readonly string Item;
            internal readonly int Amount;

            internal Take(int source, string item, int amount)
            {
                Source = source;
                Item = item;
                Amount = amount;
            }
        }

        // Levels go before kinds when both are asked for.
        internal static List<Take> PlanLevelsFirst(IDictionary<string, int> wanted, IList<Dictionary<string, int>> sources)
        {
            Dictionary<string, int> level = new Dictionary<string, int>();
            Dictionary<string, int> kind = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> entry in wanted)
            {
                // Wants of zero or less are dropped.
                if (entry.Value <= 0) continue;
                ChestStock.Parse(entry.Key, out string _, out int at);
                (at >= 0 ? level : kind)[entry.Key] = entry.Value;
            }
            List<Take> plan = Plan(level, sources);
            // With no plain kinds, or nothing taken for levels, the sources are unchanged and can
            // be planned against as they are.
            if (kind.Count == 0 || plan.Count == 0)
            {
                plan.AddRange(Plan(kind, sources));
                return plan;
            }
            // Copies, so the caller's source dictionaries keep their counts.
            List<Dictionary<string, int>> left = new List<Dictionary<string, int>>();
            foreach (Dictionary<string, int> source in sources)
                left.Add(new Dictionary<string, int>(source));
            foreach (Take t in plan)
            {
                ChestStock.Parse(t.Item, out string itemOnly, out int _);
                // Stock is looked up under the item part of the take's key and floors at zero: had
                // 5, took 8, leaves 0.
                if (left[t.Source].TryGetValue(itemOnly, out int had))
                    left[t.Source][itemOnly] = had > t.Amount ? had - t.Amount : 0;
            }
            plan.AddRange(Plan(kind, left));
            return plan;
        }

        internal static List<Take> Plan(IDictionary<string, int> wanted, IList<Dictionary<string, int>> sources)
        {
            List<Take> plan = new List<Take>();
            foreach (KeyValuePair<string, int> want in wanted)
            {
                int left = want.Value;
                // Greedy by source order: wanting 10 from stocks 4, 0 and 9 gives 4 from source 0
                // and 6 from source 2. A shortfall simply plans less, and counts aren't lowered
                // between different wants.
                for (int source = 0; source < sources.Count && left > 0; source++)
                {
                    if (!sources[source].TryGetValue(want.Key, out int had) || had <= 0) continue;
                    int amount = had < left ? had : left;
                    plan.Add(new Take(source, want.Key, amount));
                    left -= amount;
                }
            }
            return plan;
        }
    }
}
