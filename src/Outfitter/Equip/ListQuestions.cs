using System.Collections.Generic;
using System.Text;

namespace Outfitter.Equip
{
    /// <summary>One thing a question lists: a count, what it is, and why it is not there.</summary>
    internal sealed class ListedItem
    {
        internal int Count;
        internal string Name = string.Empty;
        internal string Why = string.Empty;
        /// <summary>The item it stands for, when known.</summary>
        internal ItemDrop.ItemData Template;

        internal string Line(bool withName)
        {
            return withName
                ? Name + (Count > 1 ? " x" + Count : string.Empty) + ": " + Why
                : "x" + Count + ": " + Why;
        }
    }

    /// <summary>A question that lists things with reasons.</summary>
    internal sealed class ListQuestion
    {
        internal string Heading = string.Empty;
        internal readonly List<ListedItem> Items = new List<ListedItem>();
        /// <summary>Lines shown below the list.</summary>
        internal readonly List<string> After = new List<string>();
        /// <summary>What the player is asked at the end.</summary>
        internal string Prompt = string.Empty;
        internal int More;

        internal string Text()
        {
            var sb = new StringBuilder();
            sb.Append(Heading).Append("\n\n");
            foreach (var item in Items) sb.Append(Bullet).Append(' ').Append(item.Line(true)).Append('\n');
            // The more line appears only when More is above zero.
            if (MoreLine != null) sb.Append(MoreLine).Append('\n');
            // A blank line always separates the list from the lines after it, even when the list
            // is empty.
            sb.Append('\n');
            foreach (var line in After) sb.Append(line).Append('\n');
            sb.Append(Prompt);
            return sb.ToString();
        }

        /// <summary>Counts what the list leaves out, or null when nothing is.</summary>
        internal string MoreLine
        {
            get { return More > 0 ? string.Format("{0} and {1} more", Bullet, More) : null; }
        }

        internal const string Bullet = "•";
    }
}
