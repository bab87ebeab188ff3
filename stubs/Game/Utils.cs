// Stand-in for the game's small helpers, Utils: a placed copy's prefab name.
public static class Utils
{
    /// <summary>The name without what a copy adds to it ("(Clone)").</summary>
    public static string GetPrefabName(string name)
    {
        int at = name.IndexOf('(');
        return (at >= 0 ? name.Substring(0, at) : name).Trim();
    }
}
