using System;
using System.Collections.Generic;
using System.Linq;
using Outfitter.Equip;
using Outfitter.Loadouts;

namespace Outfitter.Stands
{
    /// <summary>
    /// What the loadout needs from a stand: the shown pieces first, then the hidden ones, each at most once,
    /// and each at the place that takes it, each place once.
    /// </summary>
    internal static class StandPlan
    {
        internal static List<StandPiece> Pieces(Loadout loadout, IStand stand)
        {
            // A null stand gives a null fit, so PiecesBy returns an empty list instead of calling
            // through a missing stand.
            return PiecesBy(loadout, stand == null ? (Func<string, int>)null : stand.FitForPrefab);
        }

        /// the pieces a loadout has, each at most once and each at a place that fits it by "fitFor".
        internal static List<StandPiece> PiecesBy(Loadout loadout, Func<string, int> fitFor)
        {
            var pieces = new List<StandPiece>();
            if (loadout == null || fitFor == null)
                return pieces;
            var placed = new HashSet<int>();
            // Shown items get the first pass, so when a shown and a hidden item fit the same
            // place, the shown one takes it. An item with no Shown value counts as hidden.
            foreach (var shown in new[] { true, false })
                foreach (var item in loadout.Items)
                    if (item.Displayed && item.Shown.GetValueOrDefault() == shown)
                    {
                        var place = fitFor(item.Prefab);
                        // A place goes to the first item that fits it. A later item that fits a
                        // taken place is dropped here, and NotShown lists it later.
                        if (place >= 0 && placed.Add(place))
                            pieces.Add(new StandPiece { Item = item, Place = place });
                    }
            // The list goes back into loadout order after the two passes. With items A (hidden,
            // place 2) and B (shown, place 0), the passes give B then A, and the sort gives A then
            // B.
            pieces.Sort((a, b) => loadout.Items.IndexOf(a.Item).CompareTo(loadout.Items.IndexOf(b.Item)));
            return pieces;
        }

        /// the displayed loadout items left out of the pieces, split: those the stand has a place for (already taken)
        /// and those it has no place for.
        internal static List<LoadoutItem> NotShown(Loadout loadout, List<StandPiece> pieces,
            Func<string, int> fitFor, out List<LoadoutItem> noPlace)
        {
            var away = new List<LoadoutItem>();
            noPlace = new List<LoadoutItem>();
            if (loadout == null || fitFor == null)
                return away;
            foreach (var item in loadout.Items)
                if (item.Displayed && !pieces.Exists(piece => piece.Item == item))
                    (fitFor(item.Prefab) < 0 ? noPlace : away).Add(item);
            return away;
        }

        /// whether an item answers a loadout item: the same prefab, and a match by the rules.
        internal static bool Answers(ItemDrop.ItemData item, LoadoutItem piece, EquipRules rules)
        {
            return item != null && piece != null
                && Capture.PrefabOf(item) == piece.Prefab && Matching.Answers(item, piece, rules);
        }

        /// <summary>which piece each stand place holds: only places whose item passes StandMoves.OneOf count, and each
        /// piece is answered at most once.</summary>
        internal static Dictionary<int, StandPiece> OnStand(IStand stand, List<StandPiece> pieces, EquipRules rules)
        {
            var held = new Dictionary<int, StandPiece>();
            // Each piece is claimed by at most one place, so two racks holding equal items don't
            // both count for it.
            var spoken = new HashSet<StandPiece>(); // one piece, one rack
            for (int place = 0; place < stand.Places; place++)
            {
                // Empty places are skipped before Read, so Read only sees places that hold
                // something.
                if (!stand.Has(place))
                    continue;
                var item = stand.Read(place);
                if (!StandMoves.OneOf(item))
                    continue;
                foreach (var piece in pieces)
                    if (!spoken.Contains(piece) && Answers(item, piece.Item, rules))
                    {
                        spoken.Add(piece);
                        // The first unclaimed piece the item answers wins, and the scan moves to
                        // the next place.
                        held[place] = piece;
                        break;
                    }
            }
            return held;
        }

        /// <summary>which piece each of a wearer's items answers, first come first. Pieces in "skip" are left out; an item
        /// that isn't worn only answers pieces the loadout doesn't wear, and only when "carried" is set.</summary>
        internal static Dictionary<ItemDrop.ItemData, StandPiece> OnHim(IWearer wearer, List<StandPiece> pieces,
            EquipRules rules, ICollection<StandPiece> skip = null, bool carried = true)
        {
            var held = new Dictionary<ItemDrop.ItemData, StandPiece>();
            var spoken = new HashSet<StandPiece>();
            // The worn set is built once up front, so every inventory item is checked against the
            // same snapshot.
            var worn = new HashSet<ItemDrop.ItemData>(Worn(wearer));
            foreach (var item in wearer.Inventory.GetAllItemsInGridOrder())
            {
                // Empty stacks are skipped, so a zero-count cell never answers a piece.
                if (item == null || item.m_stack <= 0)
                    continue;
                var asWorn = worn.Contains(item);
                // With carried off, only worn items count. Decide relies on this to find pieces
                // the wearer has on.
                if (!asWorn && !carried) continue;
                foreach (var piece in pieces)
                {
                    if (spoken.Contains(piece))
                        continue;
                    if (skip != null && skip.Contains(piece))
                        continue;
                    // An item that isn't worn can't answer a piece the loadout wears. It can only
                    // answer pieces with Worn at zero.
                    if (!asWorn && piece.Item.Worn != 0)
                        continue;
                    if (!Answers(item, piece.Item, rules))
                        continue;
                    spoken.Add(piece);
                    held[item] = piece;
                    break;
                }
            }
            return held;
        }

        /// <summary>which piece each of a wearer's items answers, worn or carried alike, broken items left out, pieces in
        /// "skip" left out.</summary>
        internal static Dictionary<ItemDrop.ItemData, StandPiece> WithHim(IWearer wearer,
            List<StandPiece> pieces, EquipRules rules, ICollection<StandPiece> skip = null)
        {
            var held = new Dictionary<ItemDrop.ItemData, StandPiece>();
            var spoken = new HashSet<StandPiece>();
            foreach (var item in wearer.Inventory.GetAllItemsInGridOrder())
            {
                // Unlike OnHim, broken items are dropped here whether worn or carried.
                if (item == null || item.m_stack <= 0 || Matching.Broken(item)) continue;
                foreach (var piece in pieces)
                {
                    if (spoken.Contains(piece)) continue;
                    if (skip != null && skip.Contains(piece)) continue;
                    if (!Answers(item, piece.Item, rules)) continue;
                    spoken.Add(piece);
                    held[item] = piece;
                    break;
                }
            }
            return held;
        }

        /// <summary>what a wearer has on: the items worn in a slot, and the hidden right and left hand items.</summary>
        internal static List<ItemDrop.ItemData> Worn(IWearer wearer)
        {
            var worn = new List<ItemDrop.ItemData>();
            foreach (var item in wearer.Inventory.GetAllItemsInGridOrder())
                if (wearer.WornAs(item) != WornAs.None
                    || item == wearer.HiddenRight || item == wearer.HiddenLeft)
                    worn.Add(item);
            return worn;
        }

        /// <summary>what using the stand does: put on, when the stand holds a wearable piece the wearer doesn't have;
        /// otherwise hang back, when the wearer has a piece the stand doesn't hold.</summary>
        internal static StandAction Decide(IStand stand, IWearer wearer, List<StandPiece> pieces, EquipRules rules)
        {
            // This set covers every match, worn or carried, so a piece counts as on him even when
            // it is only carried.
            var onHim = new HashSet<StandPiece>(OnHim(wearer, pieces, rules).Values);
            var onStand = new HashSet<StandPiece>();
            foreach (var spoken in OnStand(stand, pieces, rules))
            {
                onStand.Add(spoken.Value);
                // PutOn wins as soon as one piece on the stand can be worn and the wearer lacks
                // it. HangBack is only checked after that.
                if (!onHim.Contains(spoken.Value) && Wearable(stand.Read(spoken.Key), rules))
                    return StandAction.PutOn;
            }

            // a piece he has counts when he wears it, or when no piece of the loadout is a worn one.
            var belowHim = new HashSet<StandPiece>(OnHim(wearer, pieces, rules, null, false).Values);
            // When the loadout has no worn pieces, a carried match is enough to hang back.
            // Otherwise the piece must be worn.
            bool clothes = pieces.Exists(piece => piece.Item.Worn != 0);
            foreach (var piece in onHim)
                if (!onStand.Contains(piece) && (belowHim.Contains(piece) || !clothes))
                    return StandAction.HangBack;
            // When nothing applies, the result is PutOn.
            return StandAction.PutOn;
        }

        /// whether an item could be put on: not broken, its DLC installed, a utility or trinket not below the world level,
        /// and gear when only gear is swapped.
        internal static bool Wearable(ItemDrop.ItemData item, EquipRules rules)
        {
            if (item == null || Matching.Broken(item)) return false;
            if (!string.IsNullOrEmpty(item.m_shared.m_dlc) && !HasDlc(item.m_shared.m_dlc)) return false;
            var type = item.m_shared.m_itemType;
            // The world level check runs only when the world level is above zero, and it only
            // applies to utility and trinket items.
            if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel)
                if (type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket)
                    return false;
            // When the mode is not SwapGearOnly, any type passes. Otherwise only gear types pass.
            return rules.Mode != EquipMode.SwapGearOnly || Matching.IsGear(type, rules);
        }

        /// whether a stand's place is open for a piece: it holds nothing, or it isn't kept and holds an item that passes
        /// StandMoves.OneOf.
        internal static bool Open(IStand stand, int place, ICollection<int> keep)
        {
            if (!stand.Has(place))
                return true;
            // A kept place counts as closed even when its item passes OneOf.
            return (keep == null || !keep.Contains(place)) && StandMoves.OneOf(stand.Read(place));
        }

        /// <summary>the places the items fill, first come first served: an item goes where it fits, a place goes once.</summary>
        internal static Dictionary<ItemDrop.ItemData, int> Assign(IStand stand, IEnumerable<ItemDrop.ItemData> items,
            ICollection<int> keep, ICollection<int> emptied = null)
        {
            var assigned = new Dictionary<ItemDrop.ItemData, int>();
            var taken = new HashSet<int>();
            foreach (var item in items)
            {
                var place = stand.FitFor(item);
                // A place in emptied counts as open whatever it holds now, since it will be
                // cleared first.
                if (place >= 0 && !taken.Contains(place)
                    && ((emptied != null && emptied.Contains(place)) || Open(stand, place, keep)))
                {
                    taken.Add(place);
                    assigned[item] = place;
                }
            }
            return assigned;
        }

        /// <summary>the pieces of the loadout the stand holds nothing for and the wearer has none of either.</summary>
        internal static List<StandPiece> Lacks(IStand stand, IWearer wearer, List<StandPiece> pieces, EquipRules rules)
        {
            var covered = new HashSet<StandPiece>(OnStand(stand, pieces, rules).Values);
            // Pieces the stand already covers are skipped, so the wearer's items go only to the
            // pieces still uncovered.
            var onHim = new HashSet<StandPiece>(OnHim(wearer, pieces, rules, covered).Values);
            var lacks = new List<StandPiece>();
            foreach (var piece in pieces)
                if (!covered.Contains(piece) && !onHim.Contains(piece))
                    lacks.Add(piece);
            return lacks;
        }

        /// <summary>whether a DLC is installed: testable, and true when the game's DLC manager isn't there.</summary>
        internal static Func<string, bool> HasDlc = dlc => DLCMan.instance == null || DLCMan.instance.IsDLCInstalled(dlc);
    }

    /// <summary>
    /// The slots of the game's armor stand prefab, read from the prefab: each slot lists the item types it takes, and the
    /// distinct shapes are the slots whose types no earlier slot already lists.
    /// </summary>
    internal static class StandPrototype
    {
        /// each slot's types, in slot order, and the slots with a distinct set of types.
        private static readonly List<IList<ItemDrop.ItemData.ItemType>> Types
            = new List<IList<ItemDrop.ItemData.ItemType>>();
        private static readonly List<int> Distinct = new List<int>();

        /// the scene the slots were read for: they are read again when the scene changes.
        private static object readFor;
        private static bool read;
        private static void Read()
        {
            var scene = ZNetScene.instance;
            // The slots are read once per scene instance. A null scene leaves read false, so the
            // next call tries again.
            if (read && scene == readFor) return;
            readFor = scene;
            read = scene != null;
            Types.Clear();
            Distinct.Clear();
            // Any slot that isn't an ArmorStand slot leaves Types empty, so FitForPrefab answers
            // -1 for everything.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("ArmorStand") : null;
            var stand = prefab != null ? prefab.GetComponent<ArmorStand>() : null;
            if (stand == null || stand.m_slots == null) return;
            foreach (var slot in stand.m_slots)
                Types.Add((slot != null ? slot.m_supportedTypes : null) ?? new List<ItemDrop.ItemData.ItemType>());
            for (int i = 0; i < Types.Count; i++)
            {
                bool same = false;
                for (int j = 0; j < i && !same; j++)
                    same = Types[j].Count == Types[i].Count && Types[j].All(Types[i].Contains);
                if (!same) Distinct.Add(i);
            }
        }

        /// the slot places with a distinct shape, each shape once: empty when the prototype can't be read.
        internal static IReadOnlyList<int> Listed { get { Read(); return Distinct; } }

        /// the number of slots.
        internal static int Places { get { Read(); return Types.Count; } }

        /// which slot an item of a prefab fits by the slots' supported types, "-1" when there is nowhere for it.
        internal static int FitForPrefab(string prefab)
        {
            Read();
            if (Types.Count == 0)
                return -1;
            var item = string.IsNullOrEmpty(prefab) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop == null ? -1 : StandFit.First(Types, drop.m_itemData.m_shared.m_itemType,
                drop.m_itemData.m_shared.m_attachOverride, GameStand.HasAttachPoint(item));
        }

        /// the name a place shows by, read from the types it takes - "Anything" when it lists none.
        internal static string NameOf(int place)
        {
            Read();
            return place >= 0 && place < Types.Count ? NameOf(Types[place]) : "?";
        }

        internal static string NameOf(IList<ItemDrop.ItemData.ItemType> takes)
        {
            if (takes == null || takes.Count == 0)
                return "Anything";
            // Any slot that takes more than one type gets this name, whatever those types are.
            if (takes.Count > 1)
                return "Weapon or tool (on its back)";
            switch (takes[0])
            {
                case ItemDrop.ItemData.ItemType.Helmet: return "Helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "Chest";
                case ItemDrop.ItemData.ItemType.Legs: return "Legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "Cape";
                case ItemDrop.ItemData.ItemType.Utility: return "Belt";
                case ItemDrop.ItemData.ItemType.Shield: return "Shield (on its back)";
                default: return takes[0].ToString();
            }
        }
    }
}
