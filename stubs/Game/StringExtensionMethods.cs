// Stand-in for the game's string extension methods: a hash that is the same on every machine and run.
public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: stable across runs, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
