// Stand-in for the game's log, its key reader and its small helpers: ZLog writes to the engine's log, ZInput
// reads the keys the Input stand-in holds, Utils names a placed object after its prefab, and Localization
// turns "$token" words into the text this stand-in holds for them.
using System.Collections.Generic;
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public static class ZInput
{
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public static class Utils
{
    /// <summary>The object's name without the "(Clone)" a copy of a prefab carries.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>The words each token stands for, without its "$".</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Each "$token" in the text replaced by its words; an unknown one is shown in brackets.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        System.Text.StringBuilder done = new System.Text.StringBuilder();
        int at = 0;
        while (at < text.Length)
        {
            int start = text.IndexOf('$', at);
            if (start < 0) { done.Append(text, at, text.Length - at); break; }
            done.Append(text, at, start - at);
            int end = start + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(start + 1, end - start - 1);
            done.Append(m_translations.TryGetValue(token, out string words) ? words : "[" + token + "]");
            at = end;
        }
        return done.ToString();
    }
}
