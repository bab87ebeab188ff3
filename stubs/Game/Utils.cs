// Stand-in for the game's small helpers that the pack calls.
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The name of the prefab an object was made from: its own name without the "(Clone)" that copies get.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
