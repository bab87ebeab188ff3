// Stand-in for the parts of the game's build menu (BuildUi, in Hud.cs): the lists of pieces it has a tab for (the
// tool's own by category, and the pieces placed last; the favourites are FavoritePieceList), a piece's button with
// its picture and the words the filter finds it by, a tag's button, the row of tabs, and the favourites dropdown
// with the check row its lists are ticked with.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A list of pieces the build menu has a tab for: its name, its tags, and its pieces with a tag.</summary>
public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    /// <summary>The index a separator is drawn above, or -1.</summary>
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    /// <summary>Adds the tool's pieces with the tag (every one of the list with -1) to <paramref name="resultOut"/>.</summary>
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
    void UpdateAvailableTags(PieceTable pieceTable);
}

/// <summary>The tool's own pieces, a tag for each category among them.</summary>
public class PieceCategoryList : IPieceList
{
    private readonly List<int> m_categories = new List<int>();

    public string DisplayName => "$hud_all";
    public bool ShowTags => true;
    public bool CanCustomizeTags => true;
    public int TagCount => m_categories.Count;
    public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => "$piece_category_" + m_categories[index];
    public int GetTagIdByIndex(int index) => m_categories[index];

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (tagId == -1 || piece.m_category == tagId) resultOut.Add(piece);
    }

    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_categories.Clear();
        foreach (Piece piece in pieceTable.m_availablePieces)
            if (!m_categories.Contains(piece.m_category)) m_categories.Add(piece.m_category);
        m_categories.Sort();
    }
}

/// <summary>The pieces placed last, newest first, of those the tool offers.</summary>
public class RecentPieceList : IPieceList
{
    /// <summary>The prefab names of the pieces placed, newest first.</summary>
    public readonly List<string> m_recent = new List<string>();

    public string DisplayName => "$hud_recent";
    public bool ShowTags => false;
    public bool CanCustomizeTags => false;
    public int TagCount => 0;
    public int TagSeparatorIndex => -1;
    public string GetTagDisplayName(int index) => "";
    public int GetTagIdByIndex(int index) => -1;

    /// <summary>Puts the piece first, as placing it does.</summary>
    public void Add(Piece piece)
    {
        m_recent.Remove(piece.gameObject.name);
        m_recent.Insert(0, piece.gameObject.name);
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        foreach (string name in m_recent)
        {
            Piece piece = pieceTable.m_availablePieces.Find(each => each.gameObject.name == name);
            if (piece != null) resultOut.Add(piece);
        }
    }

    public void UpdateAvailableTags(PieceTable pieceTable) { }
}

/// <summary>One piece's button in the build menu's grid: its picture, and the words the filter finds it by.</summary>
public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public Piece Piece { get; private set; }
    /// <summary>The piece's name and its materials' names in the game's words, each in lower case without spaces.</summary>
    public List<string> LocalizedSearchTerms { get; } = new List<string>();

    public void Setup(Piece piece)
    {
        Piece = piece;
        GameObject icon = new GameObject("Icon", typeof(RectTransform));
        icon.transform.SetParent(transform, false);
        m_icon = icon.AddComponent<Image>();
        m_icon.sprite = piece.m_icon;
        LocalizedSearchTerms.Clear();
        LocalizedSearchTerms.Add(Term(piece.m_name));
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem != null) LocalizedSearchTerms.Add(Term(requirement.m_resItem.m_itemData.m_shared.m_name));
    }

    private static string Term(string token) => Localization.instance.Localize(token).Replace(" ", "").ToLowerInvariant();
}

/// <summary>One tag's button in the build menu's list of tags.</summary>
public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
}

/// <summary>The build menu's row of tabs: a button for each list, the one picked, and what picking one does.</summary>
public class TabHandler : MonoBehaviour
{
    public readonly List<Button> m_tabs = new List<Button>();
    public Action<int> m_onTabSelected;
    private int m_selected;

    public int GetActiveTab() => m_selected;

    /// <summary>A tab for each name, in order, made afresh.</summary>
    public void SetTabs(List<string> names)
    {
        foreach (Button old in m_tabs) if (old != null) Destroy(old.gameObject);
        m_tabs.Clear();
        for (int i = 0; i < names.Count; i++)
        {
            int index = i;
            GameObject tab = new GameObject("Tab " + names[i], typeof(RectTransform));
            tab.transform.SetParent(transform, false);
            GameObject words = new GameObject("Text", typeof(RectTransform));
            words.transform.SetParent(tab.transform, false);
            words.AddComponent<TextMeshProUGUI>().text = names[i];
            Button button = tab.AddComponent<Button>();
            button.onClick.AddListener(() => SetActiveTab(index));
            m_tabs.Add(button);
        }
    }

    /// <summary>Picks the tab, as a click on it does.</summary>
    public void SetActiveTab(int index)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        m_onTabSelected?.Invoke(index);
    }
}

/// <summary>The build menu's dropdown that ticks a piece into the favourites' lists, with the row it ticks them in.</summary>
public class BuildUiFavoritesDropdown : MonoBehaviour
{
    public GameObject checkButtonPrefab;

    private void Awake()
    {
        checkButtonPrefab = new GameObject("CheckButton", typeof(RectTransform));
        checkButtonPrefab.SetActive(false);
        checkButtonPrefab.transform.SetParent(transform, false);
        BuildUiFavoriteCategoryCheckButton row = checkButtonPrefab.AddComponent<BuildUiFavoriteCategoryCheckButton>();
        GameObject box = new GameObject("Box", typeof(RectTransform));
        box.transform.SetParent(checkButtonPrefab.transform, false);
        box.AddComponent<Image>();
        GameObject check = new GameObject("Check", typeof(RectTransform));
        check.transform.SetParent(box.transform, false);
        row.m_check = check.AddComponent<Image>();
        row.m_check.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        row.m_check.sprite.name = "checkmark";
    }
}

/// <summary>A row of the favourites dropdown: a list's name and its tick.</summary>
public class BuildUiFavoriteCategoryCheckButton : MonoBehaviour
{
    public Image m_check;
}
