// Stand-in for the game's localization: turns each $word in a text into the word's translation, where one is known;
// and the component that translates the text of its object.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Translates its object's text when it starts.</summary>
public class Localize : MonoBehaviour
{
    private void Awake()
    {
        TMPro.TMP_Text text = GetComponent<TMPro.TMP_Text>();
        if (text != null) text.text = Localization.instance.Localize(text.text);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>Texts already translated; a word changed in the table shows once the cache is emptied.</summary>
    private readonly TextCache m_cache = new TextCache();

    public class TextCache
    {
        internal readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        public void EvictAll() => texts.Clear();
    }

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
        m_cache.EvictAll();
    }
    /// <summary>Not part of the game: forgets the words a host or test added, so a new world starts with none.</summary>
    public void ForgetWords()
    {
        m_translations.Clear();
        m_cache.EvictAll();
    }

    /// <summary>Not the game's: the words added go, as a world of the stand-in starts with none.</summary>
    internal void Forget() => m_translations.Clear();

    public string GetSelectedLanguage() => "English";

    /// <summary>The text with each known $word translated; an unknown word is left as it is written.</summary>
    public string Localize(string text)
    {
        if (text == null) return "";
        if (m_cache.texts.TryGetValue(text, out string done)) return done;
        return m_cache.texts[text] = Regex.Replace(text, @"\$(\w+)", word => m_translations.TryGetValue(word.Groups[1].Value, out string found) ? found : word.Value);
    }
}
