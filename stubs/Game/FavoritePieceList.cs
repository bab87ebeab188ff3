// Stand-in for the game's favourites of the build menu: the keys starred, and named lists each holding keys. It is
// the build menu's Favorites tab too: the tool's pieces starred, a tag for each named list.
using System.Collections.Generic;

public class FavoritePieceList : IPieceList
{
    public readonly HashSet<string> m_favorites = new HashSet<string>();
    public readonly List<string> m_listNames = new List<string>();
    public readonly List<HashSet<string>> m_lists = new List<HashSet<string>>();

    public string DisplayName => "$hud_favorites";
    public bool ShowTags => true;
    public bool CanCustomizeTags => false;
    public int TagCount => m_lists.Count;
    public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => m_listNames[index];
    public int GetTagIdByIndex(int index) => index;

    /// <summary>The tool's pieces starred (-1), or those in the list of that number.</summary>
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            string key = piece.gameObject.name;
            if (tagId == -1 ? m_favorites.Contains(key) : tagId < m_lists.Count && m_lists[tagId].Contains(key)) resultOut.Add(piece);
        }
    }

    public void UpdateAvailableTags(PieceTable pieceTable) { }
}
