using System;
using System.Text;

namespace Outfitter;

/// <summary>Sanitizing text for the rest of the module.</summary>
/// <remarks>
/// A name is reduced to letters, digits and a few marks, so that markup in it is never
/// handed on to text controls.
/// </remarks>
internal static class Text
{
    // The longest prefab name that is accepted.
    private const int MaximumSent = 64;

    /// <summary>The marks a plain name may hold besides letters and digits.</summary>
    private const string Marks = "-_.,'!?()&+#";

    /// <summary>
    /// A name reduced to letters, digits and <see cref="Marks"/>, with runs of whitespace
    /// between them turned into single spaces and the whole cut to at most <paramref name="max"/>
    /// characters.
    /// </summary>
    internal static string Plain(string text, int max = MaximumSent)
    {
        // A null, empty or whitespace-only text, or a max of zero or less, gives an empty string.
        if (string.IsNullOrEmpty(text) || max <= 0)
            return string.Empty;

        StringBuilder result = new StringBuilder(Math.Min(text.Length, max));
        bool space = false;

        string input = text;

        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            if (char.IsLetterOrDigit(c) || Marks.IndexOf(c) >= 0)
            {
                // A space is due only between kept characters, so leading and trailing whitespace
                // is dropped.
                bool separates = space && result.Length > 0;

                // The character, and the space before it if one is due, must both still fit.
                if (result.Length + (separates ? 2 : 1) > max)
                    break;

                // With max 5, "ab   cd" gives "ab cd"; "abc def" stops at "abc", as the space and
                // "d" would make six.
                if (separates) result.Append(' ');
                space = false;

                result.Append(c);
            }
            else if (char.IsWhiteSpace(c))
                space = true;
        }

        return result.ToString();
    }

    /// <summary>
    /// The name itself if it can be a prefab's name, otherwise <c>null</c>.
    /// </summary>
    internal static string PrefabName(string text)
    {
        // Names are checked at their full length and not cut, so a name over 64 characters is
        // turned down whole.
        if (string.IsNullOrEmpty(text) || text.Length > MaximumSent)
            return null;

        // Leading or trailing blanks are not accepted.
        if (text[0] == ' ' || text[text.Length - 1] == ' ')
            return null;

        string input = text;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            // Only ASCII letters and digits pass here, unlike the Unicode test in Plain.
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
                or '_' or '-' or '.' or '(' or ')' or ' ')
                continue;

            return null;
        }

        return text;
    }
}
