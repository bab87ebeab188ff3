// Stand-in for the game's Localization: the words of the language in use, by their $token.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>The text with every $token whose word is known put in that word's place.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder result = new StringBuilder();
        int at = 0;
        while (at < text.Length)
        {
            if (text[at] != '$') { result.Append(text[at++]); continue; }
            int end = at + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(at + 1, end - at - 1);
            result.Append(m_translations.TryGetValue(token, out string word) ? word : text.Substring(at, end - at));
            at = end;
        }
        return result.ToString();
    }
}
