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

    /// <summary>The first child of that name below the transform, at any depth, or null.</summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Moves the UI element back onto the screen where it reaches past an edge.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        Vector3[] corners = new Vector3[4];
        transform.GetWorldCorners(corners);
        float dx = corners[2].x > Screen.width ? Screen.width - corners[2].x : corners[0].x < 0f ? -corners[0].x : 0f;
        float dy = corners[0].y < 0f ? -corners[0].y : corners[2].y > Screen.height ? Screen.height - corners[2].y : 0f;
        transform.position += new Vector3(dx, dy, 0f);
    }
}
