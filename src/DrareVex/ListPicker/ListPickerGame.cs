using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using DrareVex.Catalogue;
using DrareVex.Kit;
using UnityEngine;

namespace DrareVex.ListPicker
{
    /// <summary>What one tick box on a list's page stands for.</summary>
    internal sealed class Thing
    {
        /// <summary>Which kind of list this thing was read for.</summary>
        internal ThingKind Kind;
        /// <summary>The name a text value uses: the prefab name, or the type name for item types.</summary>
        internal string Name = string.Empty;
        /// <summary>What the tick box is called.</summary>
        internal string Shown = string.Empty;
        /// <summary>The token the game knows the name by, for the check whether the player has met it.</summary>
        internal string Token;
        /// <summary>The picture on the tick box.</summary>
        internal Sprite Icon;
        /// <summary>The prefab that made this thing.</summary>
        internal GameObject Prefab;
        /// <summary>The piece this is, for pieces.</summary>
        internal Piece Piece;
        /// <summary>The item this is, for items.</summary>
        internal ItemDrop.ItemData Item;
        /// <summary>The creature this is, for creatures.</summary>
        internal Character Creature;
        /// <summary>The item type, for items and item types.</summary>
        internal ItemDrop.ItemData.ItemType Type;
        /// <summary>What the browse screens group it under.</summary>
        internal Listing Listing;
        /// <summary>True when the creature can be tamed.</summary>
        internal bool Tame;
        /// <summary>True when the creature is a boss.</summary>
        internal bool Boss;
        /// <summary>True when it was looked up by name rather than read with its page.</summary>
        internal bool Extra;
        /// <summary>True when the player has met it.</summary>
        internal bool Found = true;
        /// <summary>What the game groups it under: the biome, or "Other".</summary>
        internal string Biome = "Other";
        /// <summary>The line that says what it is and where it belongs.</summary>
        internal string Where = string.Empty;
    }

    /// <summary>What a module setting must provide for its picker: the kinds of things it names, how its text is read and
    /// written, and how it speaks.</summary>
    internal sealed class ListSpec
    {
        /// <summary>Which things the list may hold; null for anything the game has.</summary>
        internal Func<Thing, bool> Holds;
        /// <summary>Id of the module.</summary>
        internal string Module = string.Empty;
        /// <summary>The kinds of things the text value names: one, or several for a list that reads more than one kind.</summary>
        internal ThingKind[] Kinds = new ThingKind[1];
        /// <summary>What the box reads and writes it with.</summary>
        internal ListFormat Format = new ListFormat();
        /// <summary>What the list is for, in words.</summary>
        internal string Says = string.Empty;
        /// <summary>True when the names in the text are shown to the player as the game's own names rather than written codes.</summary>
        internal bool ShownNames;
        /// <summary>What an empty text value means, said beside the count; empty to say just "Empty".</summary>
        internal string EmptyMeans;
        /// <summary>The page of the menu to open on, or null.</summary>
        internal Selection? OpensOn;
        /// <summary>Tells the player about what failed; null to keep quiet.</summary>
        internal Action<string> Warn;
    }

    /// <summary>How a list's text is split into entries and written back.</summary>
    internal sealed class ListFormat
    {
        /// <summary>
        /// Characters that split entries. The first line of the joined text uses Joiner, not these.
        /// </summary>
        internal string Separators = ",;";
        internal bool WhitespaceSeparates;
        /// <summary>
        /// When true, an entry may carry an amount after one of AmountMarks.
        /// </summary>
        internal bool Amounts;
        internal string AmountMarks = ":";
        /// <summary>The amount of an entry written without one.</summary>
        internal int? AmountLeftOut;
        /// <summary>The largest amount that counts.</summary>
        internal int MostAmount = 99999;
        /// <summary>
        /// The amount given to an entry newly added in the picker.
        /// </summary>
        internal int NewAmount = 1;
        /// <summary>The smallest amount that counts.</summary>
        internal int LeastAmount = 1;
        internal bool AmountsAddUp;
        internal bool Ordered;
        /// <summary>
        /// Matching ignores case by default, so "Wood" and "wood" name the same thing.
        /// </summary>
        internal bool IgnoreCase = true;
        internal bool IgnoreSpaces;
        /// <summary>
        /// An optional function that rewrites a name before it is compared; null leaves names as
        /// they are.
        /// </summary>
        internal Func<string, string> Normal;
        internal string Joiner = ",";
    }

    /// <summary>One entry of a list's text.</summary>
    internal sealed class ListEntry
    {
        internal string Name = string.Empty;
        /// <summary>
        /// This is null when the entry was written without an amount, and it is kept as text so it
        /// can be written back unchanged.
        /// </summary>
        internal string Amount;
        /// <summary>
        /// The mark the amount was written with, used again when the entry is written back.
        /// </summary>
        internal char Mark = ':';
        /// <summary>The entry's text exactly as it was written, when it is kept that way.</summary>
        internal string Written;

        /// <summary>The entry's amount: the format's amount for one left out, null when it is not a number within bounds.</summary>
        internal int? Count(ListFormat format)
        {
            // A left-out amount is not checked against the bounds.
            if (Amount == null) return format.AmountLeftOut;

            // Anything outside the range gives null. With the defaults, "0" and "100000" are both
            // rejected.
            if (!int.TryParse(Amount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                || count < format.LeastAmount || count > format.MostAmount)
                return null;

            return count;
        }

        /// <summary>The entry as it is written back.</summary>
        internal string Text(ListFormat format)
        {
            // Text kept exactly as written wins, so hand-typed spacing or marks survive being
            // written back.
            if (Written != null) return Written;
            // In a format without amounts, any amount read is dropped when the entry is written
            // back.
            if (!format.Amounts || Amount == null) return Name;
            return Name + Mark.ToString() + Amount;
        }
    }

    /// <summary>
    /// Reads the game's pieces, items, creatures and item types, and keeps them until the database,
    /// its item count or the scene changes.
    /// </summary>
    internal static class GameThings
    {
        /// <summary>True when the things for "<paramref name="kind"/>" can be read now; otherwise why to say for them.</summary>
        internal static bool Ready(ThingKind kind, out string why)
        {
            ObjectDB db = ObjectDB.instance;
            // An empty item list means the object database has not been filled yet.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                why = "once the game has loaded";
                return false;
            }

            // Creature prefabs live in ZNetScene, which exists only in a world.
            if (kind == ThingKind.Creatures && ZNetScene.instance == null)
            {
                why = "in a world";
                return false;
            }

            why = null;
            return true;
        }

        /// <summary>What one list's page holds, read from the running game (and again when there is something new to read).</summary>
        internal static List<Thing> Of(ThingKind kind)
        {
            // Read refreshes the lists when the game has changed, so the returned list is the
            // shared one and is cleared on the next reading.
            Read();
            switch (kind)
            {
                case ThingKind.Pieces: return Pieces;
                case ThingKind.Items: return Items;
                case ThingKind.Creatures: return Creatures;
                default: return Types;
            }
        }

        /// <summary>A thing of "<paramref name="kind"/>" looked up by the prefab name "<paramref name="name"/>", marked as extra;
        /// null when there is none or for item types. The answer is kept per kind and name until the next reading.</summary>
        internal static Thing Extra(ThingKind kind, string name)
        {
            // Item types are never looked up this way, since they have no prefab.
            if (string.IsNullOrEmpty(name) || kind == ThingKind.ItemTypes) return null;

            Read();

            // The key joins kind and name, so a piece and a creature with the same prefab name are
            // cached separately.
            string key = kind.ToString() + "\n" + name;
            if (Extras.TryGetValue(key, out Thing ready)) return ready;

            Thing made = null;

            try
            {
                switch (kind)
                {
                    case ThingKind.Pieces:
                        GameObject piece = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                        Piece built = piece != null ? piece.GetComponent<Piece>() : null;
                        // Order 900000 places extra pieces after every tool's range, until the
                        // tool index reaches 90.
                        if (built != null) made = PieceThing(piece, built, 900000, true);
                        break;

                    case ThingKind.Items:
                        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        if (drop?.m_itemData?.m_shared != null) made = ItemThing(item, drop, true);
                        break;

                    default:
                        GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                        Character character = creature != null ? creature.GetComponent<Character>() : null;
                        if (character != null)
                        {
                            made = CreatureThing(creature, character);
                            // Extra is set here because CreatureThing has no extra parameter.
                            made.Extra = true;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // A failed lookup is cached as null, so it is not tried again before the next
                // reading.
                made = null;
            }

            // A miss is stored as null too, so later calls return at once.
            Extras[key] = made;
            return made;
        }

        /// <summary>Mark "<paramref name="things"/>" met or not, from what the player knows right now – pieces whose recipe they
        /// know, and items they know as a material or a recipe; everything counts as met without a player.</summary>
        internal static void Refresh(IEnumerable<Thing> things)
        {
            Player player = Player.m_localPlayer;

            foreach (Thing thing in things)
            {
                try
                {
                    switch (thing.Kind)
                    {
                        case ThingKind.Pieces:
                            // A piece counts as met when there is no player or no piece; otherwise
                            // it counts only if its recipe is known.
                            thing.Found = player == null || thing.Piece == null || player.IsRecipeKnown(thing.Piece.m_name);
                            break;

                        case ThingKind.Items:
                            thing.Found = player == null || thing.Token == null || player.IsMaterialKnown(thing.Token)
                                || player.IsRecipeKnown(thing.Token);
                            break;

                        default:
                            thing.Found = true;
                            break;
                    }
                }
                catch (Exception)
                {
                    // When the check fails, the thing is shown as met, so it is not hidden.
                    thing.Found = true;
                }
            }
        }

        /// <summary>What the station whose prefab is called "<paramref name="station"/>" takes in, by prefab name: what its
        /// conversions start from, its fuel and its ammo.</summary>
        internal static HashSet<string> Inputs(string station)
        {
            Read();

            // A null station uses the empty key, both for looking up and for storing.
            if (InputsByStation.TryGetValue(station ?? string.Empty, out HashSet<string> known)) return known;

            HashSet<string> inputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                GameObject prefab = null;
                foreach (Thing piece in Pieces)
                {
                    if (piece.Name == station)
                    {
                        prefab = piece.Prefab;
                        break;
                    }
                }

                // A station that is not in a build table is still found through the scene's
                // prefabs.
                if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(station);

                if (prefab != null)
                {
                    Smelter smelter = prefab.GetComponent<Smelter>();
                    if (smelter != null && smelter.m_conversion != null)
                    {
                        foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                            Add(inputs, conversion?.m_from);
                    }

                    Fermenter fermenter = prefab.GetComponent<Fermenter>();
                    if (fermenter != null && fermenter.m_conversion != null)
                    {
                        foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                            Add(inputs, conversion?.m_from);
                    }

                    CookingStation cooking = prefab.GetComponent<CookingStation>();
                    if (cooking != null && cooking.m_conversion != null)
                    {
                        foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                            Add(inputs, conversion?.m_from);
                    }

                    ShieldGenerator shield = prefab.GetComponent<ShieldGenerator>();
                    if (shield != null && shield.m_fuelItems != null)
                    {
                        foreach (ItemDrop fuel in shield.m_fuelItems)
                            Add(inputs, fuel);
                    }

                    Turret turret = prefab.GetComponent<Turret>();
                    if (turret != null && turret.m_allowedAmmo != null)
                    {
                        foreach (Turret.AmmoType ammo in turret.m_allowedAmmo)
                            Add(inputs, ammo.m_ammo);
                    }
                }
            }
            catch (Exception) { }

            // An empty answer before anything was read is not kept.
            if (Settled(inputs)) InputsByStation[station ?? string.Empty] = inputs;
            return inputs;
        }

        private static bool Settled(HashSet<string> inputs)
        {
            // An empty set counts as final only once pieces have been read; an empty set from
            // before the game loaded is not cached.
            return inputs.Count > 0 || Pieces.Count > 0;
        }

        private static void Add(HashSet<string> inputs, ItemDrop item)
        {
            // Inputs are stored under the prefab's GameObject name, which is the name text values
            // use.
            if (item != null) inputs.Add(item.gameObject.name);
        }

        /// <summary>Version of what is currently read: readers of earlier results read again when it moves.</summary>
        internal static int Version { get; private set; }

        /// <summary>
        /// This starts at -1, so the first Read always reads, even for an empty database.
        /// </summary>
        private static int readCount = -1;
        private static readonly List<Thing> Pieces = new List<Thing>();
        private static readonly List<Thing> Items = new List<Thing>();
        private static readonly List<Thing> Creatures = new List<Thing>();
        private static readonly List<Thing> Types = new List<Thing>();
        private static readonly Dictionary<string, Thing> Extras = new Dictionary<string, Thing>(StringComparer.Ordinal);

        /// <summary>What a tool or a station is able to take, by what its prefab is called.</summary>
        private static readonly Dictionary<string, HashSet<string>> InputsByStation =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        private static ObjectDB readFor;
        private static ZNetScene sceneFor;
        private static bool hadScene;

        private static void Read()
        {
            ObjectDB database = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (database == null || database.m_items == null) return;

            bool sceneNow = scene != null;

            // A new database, a different number of items or a scene coming or going reads again.
            if (database == readFor && database.m_items.Count == readCount && scene == sceneFor && sceneNow == hadScene) return;

            readFor = database;
            readCount = database.m_items.Count;
            sceneFor = scene;
            hadScene = sceneNow;

            // Version moves on every reading, so callers holding older lists know to fetch them
            // again.
            ++Version;

            Pieces.Clear();
            Items.Clear();
            Creatures.Clear();
            Types.Clear();
            Extras.Clear();
            InputsByStation.Clear();

            // GameFacts is prepared before the readers run, because ItemThing and ReadItems rely
            // on its Canonical and Localize.
            GameFacts.Prepare();

            ReadPieces(database);
            ReadItems(database);
            // Creatures are only there in a world.
            if (scene != null) ReadCreatures(scene);
            // Types come after Items, because each type takes its picture from the items.
            ReadTypes();
        }

        /// <summary>The pieces of every tool's build table in the table's order, the Hammer's first and each other tool's after
        /// it in steps of 10000; repair and remove pieces, terrain tools and droppable items are left out.</summary>
        private static void ReadPieces(ObjectDB database)
        {
            HashSet<string> handled = new HashSet<string>(StringComparer.Ordinal);
            int boards = 0;

            foreach (GameObject prefab in database.m_items)
            {
                PieceTable table = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;

                // The Hammer gets base 0 and every other tool gets the next multiple of 10000,
                // whatever the database order. For example, the second other tool's piece at index
                // 5 has order 20005.
                int boardBase = prefab.name == "Hammer" ? 0 : ++boards * 10000;

                for (int index = 0; index < table.m_pieces.Count; ++index)
                {
                    GameObject gameObject = table.m_pieces[index];
                    Piece piece = gameObject != null ? gameObject.GetComponent<Piece>() : null;

                    if (piece == null) continue;
                    if (piece.m_repairPiece || piece.m_removePiece) continue;
                    if (gameObject.GetComponent<TerrainOp>() != null) continue;
                    if (gameObject.GetComponent<ItemDrop>() != null) continue;

                    // A piece that appears in several tools is kept once, with the order of the
                    // first tool that lists it.
                    if (!handled.Add(gameObject.name)) continue;

                    // One piece that fails to read is skipped, and the rest are still read.
                    try { Pieces.Add(PieceThing(gameObject, piece, boardBase + index, false)); } catch (Exception) { }
                }
            }
        }

        private static Thing PieceThing(GameObject prefab, Piece piece, int order, bool extra)
        {
            Listing listing = Listings.Piece("piece:" + prefab.name, prefab, piece, order);

            Thing thing = new Thing
            {
                Kind = ThingKind.Pieces,
                Name = prefab.name,
                Token = piece.m_name,
                Shown = Shown(piece.m_name, prefab.name),
                Icon = piece.m_icon,
                Prefab = prefab,
                Piece = piece,
                Listing = listing,
                Biome = listing.Biome,
                Extra = extra
            };
            // The listing takes the name that is shown, which may be the prefab name when the game
            // has no name of its own.
            listing.Name = thing.Shown;
            string made = listing.Piece != null && listing.Piece.Material.Length > 0
                ? " · made of " + listing.Piece.Material : string.Empty;
            string line = listing.Piece != null ? string.Join(", ", listing.Piece.Categories) : string.Empty;
            thing.Where = Join(line + made, listing.Biome);

            return thing;
        }

        private static void ReadItems(ObjectDB database)
        {
            HashSet<string> handled = new HashSet<string>(StringComparer.Ordinal);

            foreach (GameObject prefab in database.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                if (shared == null || string.IsNullOrEmpty(shared.m_name)) continue;
                if (shared.m_icons == null || shared.m_icons.Length == 0) continue;

                // Only the prefab the game treats as the item of that name.
                if (!ReferenceEquals(GameFacts.Canonical(shared.m_name) ?? prefab, prefab)) continue;
                // Items are told apart by their token, not by prefab name, so two prefabs for one
                // item give a single entry.
                if (!handled.Add(shared.m_name)) continue;

                try { Items.Add(ItemThing(prefab, drop, false)); } catch (Exception) { }
            }
        }

        private static Thing ItemThing(GameObject prefab, ItemDrop drop, bool extra)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            string shown = Shown(shared.m_name, prefab.name);
            Listing listing = Listings.Item(Shelf.Take, "item:" + prefab.name, shown, shared.m_name, null, string.Empty, 1);

            Thing thing = new Thing
            {
                Kind = ThingKind.Items,
                Name = prefab.name,
                Token = shared.m_name,
                Shown = shown,
                Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null,
                Prefab = prefab,
                Item = drop.m_itemData,
                Type = shared.m_itemType,
                Listing = listing,
                Biome = listing.Biome,
                Extra = extra
            };
            // The section is left out when it only repeats the biome.
            string album = listing.Section.Length > 0 && listing.Section != listing.Biome ? " › " + listing.Section : string.Empty;
            string pot = listing.Sub.Length > 0 ? " › " + listing.Sub : string.Empty;
            thing.Where = Join(listing.Family + album + pot, listing.Biome);

            return thing;
        }

        private static void ReadCreatures(ZNetScene scene)
        {
            if (scene.m_prefabs == null) return;
            HashSet<string> handled = new HashSet<string>(StringComparer.Ordinal);

            foreach (GameObject prefab in scene.m_prefabs)
            {
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                // The player prefab has a Character component but is not a creature.
                if (character == null || prefab.GetComponent<Player>() != null) continue;

                if (!handled.Add(prefab.name)) continue;

                try { Creatures.Add(CreatureThing(prefab, character)); } catch (Exception) { }
            }
        }

        private static Thing CreatureThing(GameObject prefab, Character character)
        {
            Sprite icon = null;
            string biome = null;

            CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
            {
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    ItemDrop made = drop?.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData shared = made?.m_itemData?.m_shared;
                    if (shared == null) continue;

                    // A trophy where there is one gives the picture and the biome, otherwise the first drop gives the biome.
                    if (shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                        && shared.m_icons != null && shared.m_icons.Length > 0)
                    {
                        icon = shared.m_icons[0];
                        biome = shared.m_name;
                        break;
                    }

                    // Only the first drop that is not a trophy sets the biome, and a trophy found
                    // later replaces it.
                    biome = biome ?? shared.m_name;
                }
            }

            // The biome holds an item token, which Biomes.LabelOf turns into the group label.
            string group = biome != null ? Biomes.LabelOf(biome) : "Other";
            string shown = Shown(character.m_name, prefab.name);
            bool tame = prefab.GetComponent<Tameable>() != null;

            return new Thing
            {
                Kind = ThingKind.Creatures,
                Name = prefab.name,
                Token = character.m_name,
                Shown = shown,
                Icon = icon,
                Prefab = prefab,
                Creature = character,
                Tame = tame,
                Boss = character.m_boss,
                Biome = group,
                Listing = new Listing
                {
                    Shelf = Shelf.Take,
                    Key = "creature:" + prefab.name,
                    Name = shown,
                    Biome = group,
                    Search = (shown + " " + prefab.name + " " + group + (tame ? " tame" : string.Empty)
                        + (character.m_boss ? " boss" : string.Empty)).ToLowerInvariant()
                },
                Where = Join(character.m_boss ? "Boss" : (tame ? "Can be tamed" : "Creature"), group)
            };
        }

        /// <summary>One entry for each item type other than None, pictured by its earliest item in progression.</summary>
        private static void ReadTypes()
        {
            // Every type except None gets an entry, even when no item has it. Such an entry has no
            // picture.
            foreach (ItemDrop.ItemData.ItemType type in (ItemDrop.ItemData.ItemType[])Enum.GetValues(typeof(ItemDrop.ItemData.ItemType)))
            {
                if (type == ItemDrop.ItemData.ItemType.None) continue;

                Thing first = null;
                foreach (Thing item in Items)
                {
                    if (item.Type != type) continue;
                    // Ties keep the item that comes first in Items.
                    if (first == null || Browse.CompareProgression(item.Listing, first.Listing) < 0) first = item;
                }

                string key = type.ToString();
                string shown = TypeLabel(type);

                Types.Add(new Thing
                {
                    Kind = ThingKind.ItemTypes,
                    Name = key,
                    Shown = shown,
                    Icon = first != null ? first.Icon : null,
                    Type = type,
                    Listing = new Listing
                    {
                        Shelf = Shelf.Take,
                        Key = "type:" + key,
                        Name = shown,
                        GameOrder = (int)type,
                        Search = (shown + " " + key).ToLowerInvariant()
                    },
                    Where = "Every item of this type" + (first != null ? ", as " + first.Shown : string.Empty)
                });
            }
        }

        /// <summary>The item type as the picker shows it.</summary>
        internal static string TypeLabel(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return "One-handed weapon";
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: return "Two-handed weapon";
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "Two-handed weapon (left)";
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Ammo (not equipped)";
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: return "Atgeir";
                default: return type.ToString();
            }
        }

        /// <summary>The game's own name for "<paramref name="token"/>", or the prefab name when it has none.</summary>
        private static string Shown(string token, string prefab)
        {
            string localized = GameFacts.Localize(token);
            // A result that is still a "$" token, or is in brackets, is treated as untranslated,
            // and the prefab name is shown instead.
            if (!string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal)
                && !localized.StartsWith("[", StringComparison.Ordinal))
                return localized;

            return prefab;
        }

        /// <summary>"<paramref name="what"/>", followed by the biome unless it is none or "Other".</summary>
        private static string Join(string what, string biome)
        {
            // "Other" is left out, so for example "Creature · Other" shows as just "Creature".
            if (!string.IsNullOrEmpty(biome) && biome != "Other") return what + " · " + biome;
            return what;
        }
    }
}
