// Stand-in for the game's favourites of the build menu: the keys starred, and named lists each holding keys.
using System.Collections.Generic;

public class FavoritePieceList
{
    public readonly HashSet<string> m_favorites = new HashSet<string>();
    public readonly List<string> m_listNames = new List<string>();
    public readonly List<HashSet<string>> m_lists = new List<HashSet<string>>();
}
