// Stand-in for the game's stored preferences: whole numbers by name, kept for the run.
using System.Collections.Generic;

public static class PlatformPrefs
{
    private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();

    public static int GetInt(string key, int defaultValue = 0) => ints.TryGetValue(key, out int value) ? value : defaultValue;
    public static void SetInt(string key, int value) => ints[key] = value;
    public static void DeleteAll() => ints.Clear();
}
