using System;
using System.Collections.Generic;
using DrareVex.Chests;

namespace StoreStash
{
    /// <summary>
    /// "Which chest first" as a list: every rule once, in the player's order, each on or off. In the file it reads
    /// "SetUp, Specific, Most, -Personal": the rules' names in order, a minus before one that's off; a name left out
    /// takes its usual place. The rules under "Chests set up for it" (Specific, Most) stay below it and move with it.
    /// </summary>
    internal sealed class ChestOrderList
    {
        /// <summary>Every rule in its usual place, and whether it is on there.</summary>
        private static readonly (ChestOrder Rule, bool On)[] Usual =
        {
            (ChestOrder.SetUp, true),
            (ChestOrder.Specific, true),
            (ChestOrder.Most, true),
            (ChestOrder.Personal, false),
        };

        internal static readonly string DefaultText = new ChestOrderList(Usual).Format();

        private readonly List<ChestOrder> rules = new List<ChestOrder>();
        private readonly HashSet<ChestOrder> off = new HashSet<ChestOrder>();

        private ChestOrderList(IEnumerable<(ChestOrder Rule, bool On)> rows)
        {
            foreach (var (rule, on) in rows)
            {
                if (rules.Contains(rule)) continue;
                rules.Add(rule);
                if (!on) off.Add(rule);
            }
        }

        internal int Count => rules.Count;

        internal ChestOrder this[int index] => rules[index];

        /// <summary>The list a text stands for: its names in order, each once, unknown names dropped, and the rules it
        /// leaves out in their usual places.</summary>
        internal static ChestOrderList Parse(string text)
        {
            var rows = new List<(ChestOrder Rule, bool On)>();
            foreach (string part in (text ?? string.Empty).Split(','))
            {
                string name = part.Trim();
                bool on = !name.StartsWith("-", StringComparison.Ordinal);
                if (!on) name = name.Substring(1).Trim();
                if (!Enum.TryParse(name, true, out ChestOrder rule) || !Enum.IsDefined(typeof(ChestOrder), rule)
                    || int.TryParse(name, out _)) continue;
                rows.Add((rule, on));
            }
            ChestOrderList list = new ChestOrderList(rows);
            // A rule left out goes in after the rule before it in the usual order, or first.
            for (int i = 0; i < Usual.Length; i++)
            {
                if (list.rules.Contains(Usual[i].Rule)) continue;
                int at = i == 0 ? 0 : list.rules.IndexOf(Usual[i - 1].Rule) + 1;
                list.rules.Insert(at, Usual[i].Rule);
                if (!Usual[i].On) list.off.Add(Usual[i].Rule);
            }
            list.KeepUnder();
            return list;
        }

        /// <summary>The text written the one way it reads, or null when it reads that way already.</summary>
        internal static string PutRight(string text)
        {
            string right = Parse(text).Format();
            return right == text ? null : right;
        }

        internal string Format()
        {
            var names = new List<string>();
            foreach (ChestOrder rule in rules) names.Add((off.Contains(rule) ? "-" : string.Empty) + rule);
            return string.Join(", ", names);
        }

        /// <summary>The rules that are on, in order, as the stacking reads them (Specific and Most only below SetUp).</summary>
        internal List<ChestOrder> Effective()
        {
            var on = new List<ChestOrder>();
            foreach (ChestOrder rule in rules)
                if (!off.Contains(rule)) on.Add(rule);
            return StackRouting.Effective(on, true);
        }

        internal bool IsOn(ChestOrder rule) => rules.Contains(rule) && !off.Contains(rule);

        /// <summary>Switches a rule on or off; false when it already was so, or isn't in the list.</summary>
        internal bool SetOn(ChestOrder rule, bool on)
        {
            if (!rules.Contains(rule) || IsOn(rule) == on) return false;
            if (on) off.Remove(rule);
            else off.Add(rule);
            return true;
        }

        /// <summary>Whether a rule sits under "Chests set up for it", and moves with it.</summary>
        internal static bool Indented(ChestOrder rule) => rule == ChestOrder.Specific || rule == ChestOrder.Most;

        internal static string Words(ChestOrder rule)
        {
            switch (rule)
            {
                case ChestOrder.SetUp: return "Chests set up for it";
                case ChestOrder.Specific: return "...the most specific setup";
                case ChestOrder.Most: return "...the one holding the most of it";
                case ChestOrder.Personal: return "My personal chests";
                default: return rule.ToString();
            }
        }

        /// <summary>Why a rule has nothing to say now, or "" when it has.</summary>
        internal static string Note(ChestOrder rule, bool setupsOn, bool setUpOn, bool personal)
        {
            switch (rule)
            {
                case ChestOrder.SetUp:
                    return setupsOn ? string.Empty : "(chest setups are off)";
                case ChestOrder.Specific:
                case ChestOrder.Most:
                    if (!setupsOn) return "(chest setups are off)";
                    return setUpOn ? string.Empty : "(only with \"" + Words(ChestOrder.SetUp) + "\" on)";
                case ChestOrder.Personal:
                    return personal ? string.Empty : "(\"Use my personal chests\" is off)";
                default:
                    return string.Empty;
            }
        }

        internal bool CanUp(int index) => Target(index, -1) >= 0;

        internal bool CanDown(int index) => Target(index, +1) >= 0;

        internal bool Up(int index) => Step(index, -1);

        internal bool Down(int index) => Step(index, +1);

        /// <summary>Moves the row at <paramref name="from"/> to rest before the row at <paramref name="gap"/> (the
        /// count: the end); a rule under another stays among its own, and a rule with rules under it takes them along.
        /// </summary>
        internal bool Move(int from, int gap)
        {
            if (from < 0 || from >= rules.Count) return false;
            string before = Format();
            gap = Math.Max(0, Math.Min(gap, rules.Count));
            ChestOrder rule = rules[from];
            if (Indented(rule))
            {
                // Among the rules under it: the gap is kept inside their run.
                int first = from, last = from;
                while (first > 0 && Indented(rules[first - 1])) first--;
                while (last + 1 < rules.Count && Indented(rules[last + 1])) last++;
                int at = Math.Max(first, Math.Min(gap, last + 1));
                rules.RemoveAt(from);
                rules.Insert(at > from ? at - 1 : at, rule);
            }
            else
            {
                List<ChestOrder> block = Block(from);
                // The block lands at the start of the block the gap falls in, or at the end.
                int land = 0;
                for (int i = 0; i < rules.Count; i = End(i))
                {
                    if (gap <= i) break;
                    land = End(i);
                }
                int start = from;
                rules.RemoveRange(start, block.Count);
                if (land > start) land -= block.Count;
                rules.InsertRange(Math.Max(0, Math.Min(land, rules.Count)), block);
            }
            return Format() != before;
        }

        private bool Step(int index, int way)
        {
            int target = Target(index, way);
            if (target < 0) return false;
            if (Indented(rules[index]))
            {
                (rules[index], rules[target]) = (rules[target], rules[index]);
                return true;
            }
            // A block changes places with the block before or after it.
            List<ChestOrder> block = Block(index);
            rules.RemoveRange(index, block.Count);
            int at = way < 0 ? target : target - block.Count + Block(target - block.Count).Count;
            rules.InsertRange(at, block);
            return true;
        }

        /// <summary>Where a row would go one step up or down: its neighbour's index, or -1 when it can't move.</summary>
        private int Target(int index, int way)
        {
            if (index < 0 || index >= rules.Count) return -1;
            if (Indented(rules[index]))
            {
                int next = index + way;
                return next >= 0 && next < rules.Count && Indented(rules[next]) ? next : -1;
            }
            if (way < 0)
            {
                if (index == 0) return -1;
                // The start of the block before.
                int start = index - 1;
                while (start > 0 && Indented(rules[start])) start--;
                return start;
            }
            int after = End(index);
            return after < rules.Count ? after : -1;
        }

        /// <summary>The rule at <paramref name="start"/> and the rules under it.</summary>
        private List<ChestOrder> Block(int start) => rules.GetRange(start, End(start) - start);

        /// <summary>The index after the block that starts at <paramref name="start"/>.</summary>
        private int End(int start)
        {
            int end = start + 1;
            while (end < rules.Count && Indented(rules[end])) end++;
            return end;
        }

        /// <summary>Puts the rules that belong under "Chests set up for it" right below it, in their order.</summary>
        private void KeepUnder()
        {
            var under = rules.FindAll(Indented);
            rules.RemoveAll(Indented);
            rules.InsertRange(rules.IndexOf(ChestOrder.SetUp) + 1, under);
        }
    }
}
