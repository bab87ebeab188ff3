using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DrareVex.Catalogue;

namespace ComfortBuild;

/// <summary>
/// The "Rested: Comfort" tab of the build menu: the tool's pieces with comfort, one tag per comfort group, the groups
/// and the pieces in the order the settings ask for; the remove and repair pieces come first.
/// </summary>
internal sealed class ComfortTab : IPieceList
{
    /// <summary>The translation token of the tab's name</summary>
    internal const string Token = "$se_rested_comfort";

    /// <summary>The comfort groups with a comfort piece in the tool, in the order the tab lists them</summary>
    private readonly List<int> groups = new List<int>();

    /// <summary>For each group, its most comfort: what the group's pieces give all together</summary>
    private readonly Dictionary<int, int> most = new Dictionary<int, int>();

    /// <summary>The catalogue's row of each piece, for the world and the tool below</summary>
    private readonly Dictionary<Piece, Listing> listings = new Dictionary<Piece, Listing>();

    /// <summary>The world the rows above are built for</summary>
    private object? listingsFor;

    /// <summary>The tool's table the rows above are built for</summary>
    private PieceTable? listingsTool;

    /// <summary>The order setting the positions below were read from</summary>
    private string? orderLine;

    /// <summary>Each group's name to its position in that order</summary>
    private Dictionary<string, int> orderOf = new Dictionary<string, int>();

    /// <summary>The tab's name (the token, which the translations map to the words)</summary>
    public string DisplayName { get { return Token; } }

    /// <summary>The tab shows its groups as tags</summary>
    public bool ShowTags { get { return true; } }

    /// <summary>Its list is the mod's, not the game's for that tool, so the player's customization for the tool isn't offered on it</summary>
    public bool CanCustomizeTags { get { return false; } }

    /// <summary>How many groups the tool's pieces with comfort come to</summary>
    public int TagCount { get { return groups.Count; } }

    /// <summary>No separator above the groups</summary>
    public int TagSeparatorIndex { get { return -1; } }

    /// <summary>The group's label (see Label)</summary>
    public string GetTagDisplayName(int index)
    {
        return Label(groups[index]);
    }

    /// <summary>The group's id (the number the pieces themselves use)</summary>
    public int GetTagIdByIndex(int index)
    {
        return groups[index];
    }

    /// <summary>The tool's remove and repair pieces first, then its pieces with comfort (of this group, or all of them with -1) in the settings' order.</summary>
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        List<Piece> repair = new List<Piece>();
        List<Piece> comfort = new List<Piece>();
        List<Piece> ordered = new List<Piece>();
        // When Guard catches a failure, the lists keep whatever they had; repair pieces gathered
        // before the failure still get listed.
        Module.Guard("listing the comfort pieces", () =>
        {
            Pick(tagId, pieceTable, repair, comfort);
            ordered.AddRange(Ordered(comfort, pieceTable));
        });
        foreach (Piece piece in repair)
        {
            resultOut.Add(piece);
        }
        foreach (Piece piece in ordered)
        {
            resultOut.Add(piece);
        }
    }

    /// <summary>The tool's remove and repair pieces, and its pieces with comfort of this group (any group with -1).</summary>
    private static void Pick(int tagId, PieceTable pieceTable, List<Piece> repair, List<Piece> comfort)
    {
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            if (piece.m_repairPiece || piece.m_removePiece)
            {
                repair.Add(piece);
            }
            else if (IsComfort(piece) && (tagId == -1 || piece.m_comfortGroup == (Piece.ComfortGroup)tagId))
            {
                comfort.Add(piece);
            }
        }
    }

    /// <summary>
    /// The comfort pieces sorted on the catalogue's rows: by group in the order setting's order, then by the piece
    /// order setting.
    /// </summary>
    private IEnumerable<Piece> Ordered(List<Piece> pieces, PieceTable table)
    {
        ListingsFor(table);
        Dictionary<Listing, Piece> byListing = new Dictionary<Listing, Piece>();
        int ComfortOf(Listing listing)
        {
            // A listing with no piece behind it counts as 0 comfort.
            return byListing.TryGetValue(listing, out Piece? piece) ? piece.m_comfort : 0;
        }
        Comparison<Listing>? compare;
        switch (Settings.Order.Value)
        {
            case PieceOrder.ComfortHighestFirst:
                compare = (a, b) =>
                {
                    int most = ComfortOf(b).CompareTo(ComfortOf(a));
                    return most != 0 ? most : Browse.CompareProgression(a, b);
                };
                break;
            case PieceOrder.Name:
                compare = (a, b) =>
                {
                    int name = Browse.CompareNames(a, b);
                    return name != 0 ? name : Browse.CompareProgression(a, b);
                };
                break;
            default:
                // Otherwise the catalogue's progression order.
                compare = (a, b) => Browse.CompareProgression(a, b);
                break;
        }
        List<Listing> rows = new List<Listing>();
        foreach (Piece piece in pieces)
        {
            Listing row = ListingOf(piece, table);
            byListing[row] = piece;
            rows.Add(row);
        }
        // The order is group position from the setting, then group id to break ties between groups
        // the setting doesn't place, then the piece order chosen above.
        return rows.OrderBy(row => GroupPlace((int)byListing[row].m_comfortGroup)).ThenBy(row => (int)byListing[row].m_comfortGroup).ThenBy(row => row, Comparer<Listing>.Create(compare)).Select(row => byListing[row]);
    }

    /// <summary>On a new world's tool the catalog's rows go again.</summary>
    private void ListingsFor(PieceTable table)
    {
        object? world = ZNetScene.instance;
        // The cached rows belong to one scene and one table; a new world or a new tool clears
        // them.
        if (world != listingsFor || table != listingsTool)
        {
            listings.Clear();
            listingsFor = world;
            listingsTool = table;
        }
    }

    /// <summary>The catalog's row for a tool piece (kept once the catalogue is built); a row in the game's order when the catalog can't place it.</summary>
    private Listing ListingOf(Piece piece, PieceTable table)
    {
        if (listings.TryGetValue(piece, out Listing existing))
        {
            return existing;
        }
        // A piece missing from m_pieces sorts after all the others, since it gets the index one
        // past the end.
        int index = table.m_pieces.IndexOf(piece.gameObject);
        if (index < 0)
        {
            index = table.m_pieces.Count;
        }
        Listing listing;
        try
        {
            listing = Listings.Piece("piece:" + piece.gameObject.name, piece.gameObject, piece, index);
        }
        catch (Exception error)
        {
            Module.Log.LogWarning($"The catalog couldn't place {piece.gameObject.name} ({error.Message}); it lists in the game's order.");
            listing = new Listing
            {
                Shelf = Shelf.Build,
                Key = "piece:" + piece.gameObject.name,
                GameOrder = index,
                Name = GameFacts.Localize(piece.m_name)
            };
        }
        // Rows are cached only once the catalogue is built, so rows made before that are built
        // again later instead of sticking.
        if (Biomes.Built)
        {
            listings[piece] = listing;
        }
        return listing;
    }

    /// <summary>The position of a comfort group in the order setting's order (groups it doesn't place come last).</summary>
    private int GroupPlace(int group)
    {
        string raw = Settings.GroupOrder.Value ?? String.Empty;
        // The order text is parsed again only when the setting's text changes; every other call
        // reuses the positions.
        if (raw != orderLine)
        {
            orderLine = raw;
            List<string> shelves = Taxonomy.ComfortGroups.Select(each => each.Item2).ToList();
            List<string> order = Orders.Apply(raw, shelves, new Dictionary<string, List<string>>()).Item1;
            orderOf = new Dictionary<string, int>();
            for (int position = 0; position < order.Count; position++)
            {
                orderOf[order[position]] = position;
            }
        }
        // Groups the order doesn't name all share the last position, orderOf.Count, and then sort
        // by id.
        return orderOf.TryGetValue(GroupLabel(group), out int place) ? place : orderOf.Count;
    }

    /// <summary>The language's name of a group.</summary>
    internal static string GroupLabel(int group)
    {
        return Taxonomy.ComfortLabel(((Piece.ComfortGroup)group).ToString());
    }

    /// <summary>
    /// The tab's label for a group: its name, with the group's comfort here and its most comfort as the setting asks
    /// (Words does the wording).
    /// </summary>
    internal string Label(int group)
    {
        return Words.GroupLabel(GroupLabel(group), ComfortMath.SumOfGroup(Nearby.Things, group), most.TryGetValue(group, out int top) ? top : 0, Settings.GroupValues.Value, Looks.Hex(Settings.NumberColor.Value));
    }

    /// <summary>Whether the piece gives comfort and is an ordinary piece (not a repair or remove piece)</summary>
    internal static bool IsComfort(Piece? piece)
    {
        return piece != null && piece.m_comfort > 0 && !piece.m_repairPiece && !piece.m_removePiece;
    }

    /// <summary>Whether the tool has any comfort piece at all (the tab is off when it doesn't)</summary>
    internal static bool HasAny(PieceTable? table)
    {
        if (table == null)
        {
            return false;
        }
        foreach (Piece piece in table.m_availablePieces)
        {
            if (IsComfort(piece))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The tab's groups: every comfort group among the tool's pieces, each group's pieces all together for its
    /// own most comfort, the groups ordered in the order settings' saying.
    /// </summary>
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        groups.Clear();
        most.Clear();
        bool done = false;
        Module.Guard("listing the comfort groups", () =>
        {
            FillGroups(pieceTable);
            done = true;
        });
        // On failure the groups are emptied, so the tab never shows a half-filled tag list.
        if (!done)
        {
            groups.Clear();
            most.Clear();
        }
    }

    /// <summary>Fills the groups above (split out so the Guard wrapper stays a one-liner around it).</summary>
    private void FillGroups(PieceTable pieceTable)
    {
        groups.Clear();
        most.Clear();
        Dictionary<int, List<Thing>> byGroup = new Dictionary<int, List<Thing>>();
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            if (IsComfort(piece))
            {
                int group = (int)piece.m_comfortGroup;
                List<Thing>? things;
                if (!byGroup.TryGetValue(group, out things))
                {
                    byGroup[group] = things = new List<Thing>();
                }
                things.Add(ComfortBuild.Nearby.AsCandidate(piece));
            }
        }
        foreach (KeyValuePair<int, List<Thing>> entry in byGroup)
        {
            // SumOfGroup applies the counting rules, so the top value is what the group's pieces
            // give together, not their plain sum.
            most[entry.Key] = ComfortMath.SumOfGroup(entry.Value, entry.Key);
            groups.Add(entry.Key);
        }
        groups.Sort((a, b) =>
        {
            int place = GroupPlace(a).CompareTo(GroupPlace(b));
            return place != 0 ? place : a.CompareTo(b);
        });
    }
}
