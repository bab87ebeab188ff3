// Stand-in for the game's localization: turns each $word in a text into the word's translation, where one is known.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string GetSelectedLanguage() => "English";

    /// <summary>The text with each known $word translated; an unknown word is left as it is written.</summary>
    public string Localize(string text)
        => text == null ? "" : Regex.Replace(text, @"\$(\w+)", word => m_translations.TryGetValue(word.Groups[1].Value, out string found) ? found : word.Value);
}
