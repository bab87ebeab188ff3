/*
 * Turns the cooking, cooked and burned counts into the hover text: an optional label, the count
 * drawn in one of three styles, then "/" and the slot count, with no access to the station itself.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SousChef
{
    /// <summary>
    /// The hover line's text, built from the counts alone.
    /// </summary>
    internal static class HoverLine
    {
        /// <summary>Null when the line would say nothing: an empty station, when it is left out.</summary>
        internal static string Compose(int cooking, int cooked, int burned, int slots, HoverLook look)
        {
            int items = cooking + cooked + burned;
            if (items == 0 && !look.ShowEmpty)
                return null;

            var line = new StringBuilder();
            // A null or whitespace-only label adds nothing, not even the separating space.
            string label = look.Label?.Trim() ?? string.Empty;
            if (label.Length > 0)
                line.Append(label).Append(' ');

            switch (look.Style)
            {
                case CountStyle.MostUrgent:
                {
                    // Burned outranks cooked, which outranks cooking: 1 cooking and 2 cooked in 4
                    // slots gives "3/4" in the cooked color.
                    string color = burned > 0 ? look.BurnedHex
                        : cooked > 0 ? look.CookedHex
                        : cooking > 0 ? look.CookingHex
                        : null;
                    Colored(line, items, color);
                    break;
                }

                case CountStyle.Plain:
                    line.Append(items);
                    break;

                default:
                {
                    // Split style: 1 cooking and 2 cooked in 4 slots gives "1+2/4", each number in
                    // its own color, with zero counts left out.
                    var parts = new List<Tuple<int, string>>(3);
                    if (cooking > 0) parts.Add(Tuple.Create(cooking, look.CookingHex));
                    if (cooked > 0) parts.Add(Tuple.Create(cooked, look.CookedHex));
                    if (burned > 0) parts.Add(Tuple.Create(burned, look.BurnedHex));

                    // Reached only for an empty station while ShowEmpty is on, giving "0/4".
                    if (parts.Count == 0)
                        line.Append(0);
                    for (int i = 0; i < parts.Count; i++)
                    {
                        if (i > 0)
                            line.Append('+');
                        Colored(line, parts[i].Item1, parts[i].Item2);
                    }
                    break;
                }
            }

            line.Append('/').Append(slots);
            return line.ToString();
        }

        private static void Colored(StringBuilder line, int number, string hex)
        {
            // A null or empty hex writes the bare number without a color tag.
            if (string.IsNullOrEmpty(hex))
                line.Append(number);
            else
                line.Append("<color=#").Append(hex).Append('>').Append(number).Append("</color>");
        }
    }
}
