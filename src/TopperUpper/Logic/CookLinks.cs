using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TopperUpper.Logic
{
    /// <summary>One remembered chest link — the chest's prefab at a position in whole centimetres.</summary>
    internal sealed class Link
    {
        internal bool Output;
        internal string Prefab;
        internal int X, Y, Z;

        /// <summary>Whether the thing at those coordinates is this link's chest: the same prefab, with every coordinate within 0.05 m of the saved one.</summary>
        internal bool Is(string prefab, double x, double y, double z) => string.Equals(prefab, Prefab, StringComparison.Ordinal)
            && Math.Abs(x * 100 - X) <= 5 && Math.Abs(y * 100 - Y) <= 5 && Math.Abs(z * 100 - Z) <= 5;

        /// <summary>Whether `other` is a chest of the same prefab within 0.05 m of this one's place.</summary>
        internal bool SamePlace(Link other) => other != null && string.Equals(other.Prefab, Prefab, StringComparison.Ordinal)
            && Math.Abs(other.X - X) <= 5 && Math.Abs(other.Y - Y) <= 5 && Math.Abs(other.Z - Z) <= 5;
    }

    /// <summary>The link list as one line. Prefabs are plain names, positions whole centimetres — nothing to escape.</summary>
    internal static class LinkText
    {
        internal const string Version = "l1";
        internal const int Near = 5; // whole centimetres
        internal const int MostEach = 12; // chests per role
        internal const int MaxLength = 1500; // our own bound on the line's length

        /// <summary>Reads what `Write` wrote. An empty string is no links; anything off its pattern is refused whole, not partially honoured.</summary>
        internal static List<Link> Parse(string text, out bool readable)
        {
            var links = new List<Link>();
            readable = true;
            if (string.IsNullOrEmpty(text)) return links;
            if (text.Length > MaxLength) { readable = false; return links; }
            // Each piece after the version is one link; the first piece must be the version
            // exactly.
            var pieces = text.Split('|');
            if (pieces[0] != Version) { readable = false; return links; }
            for (var i = 1; i < pieces.Length; i++)
            {
                var link = ParseOne(pieces[i]);
                // One bad piece drops all links read so far, not only itself.
                if (link == null) { readable = false; return new List<Link> { }; }
                // A duplicate of a chest already read in the same role is dropped silently; the
                // first one is kept.
                if (!links.Exists(each => each.Output == link.Output && each.SamePlace(link))) links.Add(link);
            }
            return links;
        }

        internal static List<Link> Parse(string text) => Parse(text, out var ignored);

        /// <summary>The whole list as one line: inputs first, then outputs, each in the order given.</summary>
        internal static string Write(IList<Link> links)
        {
            // No links writes an empty line, which Parse reads back as no links.
            if (links == null || links.Count == 0) return string.Empty;
            var text = new StringBuilder(Version);
            // Inputs are written before outputs, so the order after a round trip is grouped by
            // role.
            foreach (var output in new[] { false, true })
                foreach (var link in links)
                    if (link.Output == output)
                    {
                        var culture = CultureInfo.InvariantCulture;
                        text.Append('|').Append(output ? "o:" : "i:").Append(link.Prefab).Append('@')
                            .Append(link.X.ToString(culture)).Append(',').Append(link.Y.ToString(culture)).Append(',').Append(link.Z.ToString(culture));
                    }
            return text.ToString();
        }

        /// <summary>A chest's own position as a link, rounded to whole centimetres.</summary>
        internal static Link At(bool output, string prefab, double x, double y, double z) => new Link
        {
            Output = output, Prefab = prefab,
            X = (int)Math.Round(x * 100, MidpointRounding.AwayFromZero), Y = (int)Math.Round(y * 100, MidpointRounding.AwayFromZero), Z = (int)Math.Round(z * 100, MidpointRounding.AwayFromZero)
        };

        /// <summary>Uses a pointed-at chest for a station: the same chest in the same role is no longer linked, otherwise it is added — unless its role is full or the line would grow past `MaxLength`.</summary>
        internal static LinkChange Toggle(List<Link> links, Link chest)
        {
            // Matching allows the 5 cm slack, so a chest rounded slightly differently still
            // unlinks.
            if (links.RemoveAll(each => each.SamePlace(chest) && each.Output == chest.Output) > 0) return LinkChange.Unlinked;
            var roleCount = 0;
            foreach (var each in links) if (each.Output == chest.Output) roleCount++;
            if (roleCount >= MostEach) return LinkChange.Full;
            var trial = new List<Link>(links) { chest };
            // The line is measured as written, so a long prefab can fill it before the per-role
            // cap.
            if (Write(trial).Length > MaxLength) return LinkChange.Full;
            // The list is changed in place and only on success, so Full leaves it untouched.
            links.Clear();
            links.AddRange(trial);
            return LinkChange.Linked;
        }

        /// <summary>Whether a chest at that place is an input, an output, or neither, among the station's links.</summary>
        internal static void RolesOf(IList<Link> links, string prefab, double x, double y, double z, out bool input, out bool output)
        {
            input = false;
            output = false;
            if (links == null) return;
            foreach (var link in links)
                if (link.Is(prefab, x, y, z)) { if (link.Output) output = true; else input = true; }
        }

        internal static int CountOf(IList<Link> links, bool output)
        {
            var count = 0;
            if (links != null) foreach (var link in links) if (link.Output == output) count++;
            return count;
        }

        /// <summary>One `i:`/`o:` prefab@x,y,z piece, or `null` for anything off-pattern.</summary>
        private static Link ParseOne(string part)
        {
            if (part.Length < 3 || part[1] != ':' || (part[0] != 'i' && part[0] != 'o')) return null;
            var at = part.IndexOf('@');
            // The prefab must be at least one character: "i:" takes two, so the @ comes at 3 or
            // later.
            if (at < 3) return null;
            var prefab = part.Substring(2, at - 2);
            // Only plain names pass, so a prefab can hold none of the separators | @ , or :.
            if (!ItemAmounts.PlainName(prefab)) return null;
            var parts = part.Substring(at + 1).Split(',');
            if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x)
                || !int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y)
                || !int.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var z)) return null;
            return new Link { Output = part[0] == 'o', Prefab = prefab, X = x, Y = y, Z = z };
        }
    }

    /// <summary>The words for the link rule.</summary>
    internal static class LinkWords
    {
        internal static string Role(bool input, bool output) => input && output ? "its input and its output" : (input ? "its input" : (output ? "its output" : null));

        internal static string Start(string station, string use, string alt, string done) =>
            $"Linking the {station}'s chests" + "\n" +
            $"{use} on a chest: it takes from that chest" + "\n" +
            $"{alt} + {use}: it puts what it makes there" + "\n" +
            $"{done} at the {station} when you're done";

        internal static string After(string station, bool output, LinkChange change, bool input, bool isOutput, string summary) =>
            (change == LinkChange.Unlinked ? $"No longer the {station}'s {(output ? "output" : "input")}" : $"Linked as the {station}'s {(output ? "output" : "input")}")
            + (Role(input, isOutput) != null && ((input && isOutput) || change == LinkChange.Unlinked) ? "\n" + $"This chest: {Role(input, isOutput)}" : "")
            + (string.IsNullOrEmpty(summary) ? "" : "\n" + summary);
    }
}
