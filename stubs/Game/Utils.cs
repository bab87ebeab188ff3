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
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>Where on the screen a point in the world shows, scaled to the GUI.</summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}
