using System;
using System.Collections.Generic;

namespace UseCase
{
    /// <summary>
    /// Names matched loosely: in any case, with "&" read as "and", runs of spaces taken as one, and a
    /// trailing "." and a leading "$" dropped.
    /// </summary>
    internal sealed class Loose
    {
        internal static Loose From(string line)
        {
            var loose = new Loose();
            if (string.IsNullOrWhiteSpace(line)) { return loose; }
            // Commas, semicolons and line breaks all separate names; empty parts are skipped.
            foreach (var part in line.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normal = Normal(part);
                if (normal.Length > 0) { loose.names.Add(normal); }
            }
            return loose;
        }

        private readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        internal bool IsEmpty { get { return names.Count == 0; } }
        internal int Count { get { return names.Count; } }

        internal bool HasAny(string a, string b = null, string c = null, string d = null)
        {
            return names.Count > 0 && (Has(a) || Has(b) || Has(c) || Has(d));
        }
        private bool Has(string name)
        {
            return !string.IsNullOrEmpty(name) && names.Contains(Normal(name));
        }

        internal static string Normal(string name)
        {
            if (name == null) { return string.Empty; }
            // Spaces are added round "&" and then collapsed, so "Bread&Butter" and "bread and
            // butter" both read "bread and butter".
            var joined = string.Join(" ", name.Replace("&", " and ").ToLowerInvariant()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            var trimmed = joined.TrimEnd('.');
            // Only one leading "$" is dropped, so "$item" matches "item".
            return trimmed.StartsWith("$") ? trimmed.Substring(1) : trimmed;
        }

        // Appends the resource the player chose to hide, joining with ", " when the line already names some.
        internal static string WithName(string line, string name)
        {
            // A name already in the line, loosely matched, leaves the line unchanged so the key
            // can be pressed again without duplicates.
            if (string.IsNullOrWhiteSpace(name) || From(line).HasAny(name)) { return line ?? string.Empty; }
            // Trailing spaces and commas are cut first, so "a, " becomes "a, b" and not "a, , b".
            return string.IsNullOrWhiteSpace(line) ? name : line.TrimEnd().TrimEnd(',') + ", " + name;
        }
    }
}
