using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DrareVex.ItemStands
{
    /// <summary>
    /// The item stands' own answer to whether a stand holds a given item. Reading a stand and asking another "could this one hold it" therefore cannot disagree. The game's method is called where it can be. Where it cannot, the stand's own lists are asked.
    /// </summary>
    internal static class StandFit
    {
        /// <summary>
        /// The stands that are asked about when nothing has been chosen yet.
        /// </summary>
        internal const string DefaultStands = "itemstand, itemstandh";

        /// <summary>
        /// The armour stands that are asked about when nothing has been chosen yet. This is the piece's prefab name, exact to the letter, including lower and upper case.
        /// </summary>
        internal const string DefaultArmorStands = "ArmorStand";

        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Where problems with the configured names and the game's checks are reported. Left unset, they are reported nowhere.
        /// </summary>
        internal static Action<string> Warn { get; set; }

        // The game's own checks, found once; null where they could not be bound.
        private static Func<ItemStand, ItemDrop.ItemData, bool> canAttach;
        private static Func<ArmorStand, ArmorStand.ArmorStandSlot, ItemDrop.ItemData, bool> armorCanAttach;
        private static bool resolved;
        private static string missingCheck;
        private static string missingArmorCheck;

        /// <summary>
        /// Looks for the game's own checks, once, and adds the reason for each one that is missing.
        /// </summary>
        /// <param name="missingOptional">Receives a line for each check that could not be found.</param>
        internal static void Resolve(List<string> missingOptional)
        {
            // The lookup runs once per load, but the missing lines are added on every call, so
            // each caller's list always gets them.
            if (!resolved)
            {
                resolved = true;
                // The parameter types are given exactly, so an overload with other parameters is
                // not bound by mistake.
                MethodInfo takes = typeof(ItemStand).GetMethod("CanAttach", AnyInstance, null, new[] { typeof(ItemDrop.ItemData) }, null);
                if (takes == null || takes.ReturnType != typeof(bool))
                {
                    missingCheck = "ItemStand.CanAttach (the marks then follow the stands' own lists; a mod that changes the check isn't seen)";
                }
                else
                {
                    // An open instance delegate: the stand is passed as the first argument, so one
                    // delegate serves every stand.
                    try { canAttach = (Func<ItemStand, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemStand, ItemDrop.ItemData, bool>), takes); }
                    catch (Exception error) { missingCheck = "ItemStand.CanAttach (" + error.Message + "; the marks then follow the stands' own lists)"; }
                }

                MethodInfo slotTakes = typeof(ArmorStand).GetMethod("CanAttach", AnyInstance, null, new[] { typeof(ArmorStand.ArmorStandSlot), typeof(ItemDrop.ItemData) }, null);
                if (slotTakes == null || slotTakes.ReturnType != typeof(bool))
                {
                    missingArmorCheck = "ArmorStand.CanAttach (the armor stand's marks then follow its slots' own lists; a mod that changes the check isn't seen)";
                }
                else
                {
                    try { armorCanAttach = (Func<ArmorStand, ArmorStand.ArmorStandSlot, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ArmorStand, ArmorStand.ArmorStandSlot, ItemDrop.ItemData, bool>), slotTakes); }
                    catch (Exception error) { missingArmorCheck = "ArmorStand.CanAttach (" + error.Message + "; the armor stand's marks then follow its slots' own lists)"; }
                }
            }
            // These stay set after the first call, so a second call reports the same missing
            // checks again without searching.
            if (missingCheck != null)
            {
                missingOptional.Add(missingCheck);
            }
            if (missingArmorCheck != null)
            {
                missingOptional.Add(missingArmorCheck);
            }
        }

        /// <summary>
        /// Whether the game's own item stand check was found.
        /// </summary>
        internal static bool HasLiveCheck
        {
            get { return canAttach != null; }
        }

        /// <summary>
        /// Whether the game's own armour stand check was found.
        /// </summary>
        internal static bool HasLiveArmorCheck
        {
            get { return armorCanAttach != null; }
        }

        /// <summary>
        /// The counted stands, each with its prefab's name and the side it fits. Nothing is returned while there is no scene.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, Fit>> Counting(StandRule rule)
        {
            Prepare(rule);
            // Stands is cleared and refilled by Prepare, so this loop must not run across a change
            // of scene, item database or rule.
            foreach (Counted stand in Stands)
            {
                // A Unity object that has been destroyed compares equal to null here, so such
                // stands are passed over.
                if (stand.Stand != null)
                {
                    yield return new KeyValuePair<string, Fit>(stand.Stand.gameObject.name, stand.Side);
                }
            }
        }

        /// <summary>
        /// Which of the counted stands take the item made from this prefab. The answer is worked out once per prefab until the stands are read again.
        /// </summary>
        internal static Fit Of(GameObject itemPrefab, StandRule rule)
        {
            if (itemPrefab == null || rule == null)
            {
                return Fit.None;
            }
            Prepare(rule);
            // With no scene, Prepare has cleared every list, so no answer is worked out and
            // nothing is cached.
            if (scene == null)
            {
                return Fit.None;
            }
            Fit fit;
            if (ByPrefab.TryGetValue(itemPrefab, out fit))
            {
                return fit;
            }
            fit = Work(itemPrefab, rule);
            // Answers are cached per prefab object; Prepare and Forget drop them whenever the
            // stands are read again.
            ByPrefab[itemPrefab] = fit;
            return fit;
        }

        /// <summary>
        /// The same, for an item, by its prefab.
        /// </summary>
        internal static Fit Of(ItemDrop.ItemData item, StandRule rule)
        {
            return Of(PrefabOf(item), rule);
        }

        /// <summary>
        /// The item's drop prefab, else the prefab found by its shared name.
        /// </summary>
        internal static GameObject PrefabOf(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return null;
            }
            // The drop prefab wins; the shared name is only a fallback, and two prefabs with one
            // shared name resolve to the first one in the database.
            return item.m_dropPrefab != null ? item.m_dropPrefab : PrefabNamed(item.m_shared.m_name);
        }

        /// <summary>
        /// The same, for an item's shared name.
        /// </summary>
        internal static Fit OfName(string sharedName, StandRule rule)
        {
            return Of(PrefabNamed(sharedName), rule);
        }

        /// <summary>
        /// Whether this stand's piece is among the counted ones.
        /// </summary>
        internal static bool IsCounted(ItemStand stand, StandRule rule)
        {
            // Counts is checked first, so a stand that takes its item by itself, cannot give it
            // back or grants a power is never counted, even if its name is listed.
            if (stand == null || rule == null || !Counts(stand))
            {
                return false;
            }
            Prepare(rule);
            // Counted by the piece's prefab name, so every copy of a counted piece in the world
            // matches, not just the prefab's own component.
            return CountedNames.Contains(PieceName(stand));
        }

        /// <summary>
        /// Whether this armour stand's piece is among the counted ones.
        /// </summary>
        internal static bool IsCounted(ArmorStand armor, StandRule rule)
        {
            if (armor == null || rule == null)
            {
                return false;
            }
            Prepare(rule);
            return ArmorNames.Contains(PieceName(armor));
        }

        /// <summary>
        /// Whether this stand takes the item made from the prefab.
        /// </summary>
        internal static bool TakenBy(ItemStand stand, GameObject itemPrefab, StandRule rule)
        {
            // The copy is made before the null checks, but a null prefab gives a null copy, so a
            // null prefab is answered false.
            ItemDrop.ItemData copy = CopyOf(itemPrefab);
            return copy != null && stand != null && rule != null && Takes(stand, copy, rule);
        }

        /// <summary>
        /// Whether this slot of the armour stand takes the item made from the prefab.
        /// </summary>
        internal static bool TakenBy(ArmorStand armor, ArmorStand.ArmorStandSlot slot, GameObject itemPrefab, StandRule rule)
        {
            ItemDrop.ItemData copy = CopyOf(itemPrefab);
            // HangsOnArmorStand is asked before the slot, matching what Work does for the marks.
            return copy != null && armor != null && slot != null && rule != null && HangsOnArmorStand(copy) && SlotTakes(armor, slot, copy, rule);
        }

        /// <summary>
        /// The prefab name of the piece a part belongs to.
        /// </summary>
        private static string PieceName(Component part)
        {
            // The network view sits on the piece's root, so a stand on a child object still
            // reports the piece's name; without one the part's own object is used.
            ZNetView view = part.GetComponentInParent<ZNetView>();
            // Utils.GetPrefabName drops the clone suffix of placed pieces, so a live piece matches
            // the configured prefab name.
            return Utils.GetPrefabName(view != null ? view.gameObject : part.gameObject);
        }

        /// <summary>
        /// Drops everything read from the game, so that it is read again when next asked.
        /// </summary>
        internal static void Forget()
        {
            // A null scene forces Prepare to read everything again on the next call, even if the
            // game's scene is the same.
            scene = null;
            sceneDb = null;
            db = null;
            ruleUsed = null;
            Stands.Clear();
            Armors.Clear();
            CountedNames.Clear();
            ArmorNames.Clear();
            ByPrefab.Clear();
            ByName.Clear();
            byNameFilled = false;
        }

        /// <summary>
        /// The item prefab with this shared name, looked up in the item database's items.
        /// </summary>
        private static GameObject PrefabNamed(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName))
            {
                return null;
            }
            ObjectDB current = ObjectDB.instance;
            if (current == null)
            {
                return null;
            }
            // A new item database, as after a new world is loaded, makes the name table stale, so
            // it is rebuilt.
            if (db != current)
            {
                ByName.Clear();
                byNameFilled = false;
            }
            if (!byNameFilled)
            {
                byNameFilled = true;
                db = current;
                foreach (GameObject prefab in current.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    string name = drop == null ? null : drop.m_itemData?.m_shared?.m_name;
                    // The first prefab with a given shared name is kept; later ones with the same
                    // name are ignored.
                    if (!string.IsNullOrEmpty(name) && !ByName.ContainsKey(name))
                    {
                        ByName[name] = prefab;
                    }
                }
            }
            GameObject found;
            ByName.TryGetValue(sharedName, out found);
            return found;
        }

        /// <summary>
        /// The answer for each item prefab that has been asked about. It is kept until the stands are read again.
        /// </summary>
        private static readonly Dictionary<GameObject, Fit> ByPrefab = new Dictionary<GameObject, Fit>();

        /// <summary>
        /// Each item prefab, by its shared name. It is filled once per item database.
        /// </summary>
        private static readonly Dictionary<string, GameObject> ByName = new Dictionary<string, GameObject>();

        /// <summary>
        /// Whether ByName has been filled from db.
        /// </summary>
        private static bool byNameFilled;

        private static ZNetScene scene;
        private static ObjectDB sceneDb;
        private static ObjectDB db;
        private static StandRule ruleUsed;
        private static bool warned;
        private static bool armorWarned;

        /// <summary>
        /// The counted item stands, each with the side it fits.
        /// </summary>
        private static readonly List<Counted> Stands = new List<Counted>();

        /// <summary>
        /// The configured names that have already been reported, so that each is reported once.
        /// </summary>
        private static readonly HashSet<string> ToldStands = new HashSet<string>();

        /// <summary>
        /// Reads the counted stands again when the scene, the item database or the rule has changed.
        /// </summary>
        private static void Prepare(StandRule rule)
        {
            ZNetScene current = ZNetScene.instance;
            ObjectDB currentDb = ObjectDB.instance;
            // SameAs lets an equal rule built afresh reuse the read stands instead of reading them
            // again.
            if (current == scene && currentDb == sceneDb && rule.SameAs(ruleUsed))
            {
                return;
            }
            // All lists are cleared before the scene is checked, so with no scene nothing from an
            // old scene remains.
            Stands.Clear();
            Armors.Clear();
            CountedNames.Clear();
            ArmorNames.Clear();
            // The cached answers depend on the stands, so they are dropped along with them.
            ByPrefab.Clear();
            scene = current;
            sceneDb = currentDb;
            ruleUsed = rule;
            if (scene == null)
            {
                return;
            }
            HashSet<ItemStand> counted = new HashSet<ItemStand>();
            // Names are looked up exactly as typed, so a name differing only in case is reported
            // as no piece.
            foreach (string name in Names(rule.Stands))
            {
                GameObject prefab = scene.GetPrefab(name);
                ItemStand stand = prefab != null ? StandOn(prefab) : null;
                if (stand != null && Counts(stand))
                {
                    // The name is added even when the stand itself was already counted, since two
                    // prefabs can share one stand component.
                    CountedNames.Add(prefab.name);
                    // The set keeps one entry per stand, so a name listed twice, or also found by
                    // OtherStands, is asked once.
                    if (counted.Add(stand))
                    {
                        Stands.Add(new Counted(stand, SideOf(stand)));
                    }
                }
                else if (ToldStands.Add(name))
                {
                    // Said once per name.
                    Warn?.Invoke(prefab == null
                        ? "\"" + name + "\" in \"Stands that count\" is no piece of the game (the names are the pieces' prefab names, such as itemstand, exact to the letter, lower and upper case included)."
                        : stand == null
                            ? "\"" + name + "\" in \"Stands that count\" holds no item, so it isn't asked."
                            : "\"" + name + "\" in \"Stands that count\" is never counted: it takes its one item by itself, can't give it back, or grants a power.");
                }
            }
            // The armour stands named in the rule.
            HashSet<ArmorStand> countedArmors = new HashSet<ArmorStand>();
            foreach (string name in Names(rule.ArmorStands))
            {
                GameObject prefab = scene.GetPrefab(name);
                ArmorStand armor = prefab != null ? ArmorOn(prefab) : null;
                if (armor != null && HasSlots(armor))
                {
                    ArmorNames.Add(prefab.name);
                    if (countedArmors.Add(armor))
                    {
                        Armors.Add(armor);
                    }
                }
                else if (ToldStands.Add("armor:" + name))
                {
                    // Said once per name.
                    Warn?.Invoke(prefab == null
                        ? "\"" + name + "\" in \"Armor stands that count\" is no piece of the game (the names are the pieces' prefab names, such as ArmorStand, exact to the letter, lower and upper case included)."
                        : armor == null
                            ? "\"" + name + "\" in \"Armor stands that count\" is no armor stand, so it isn't asked."
                            : "\"" + name + "\" in \"Armor stands that count\" has no slots, so it takes nothing.");
                }
            }
            // With OtherStands on, every piece with a stand is counted too, on top of the named
            // ones; unfit ones are skipped without a report.
            if (rule.OtherStands)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab != null && prefab.GetComponent<Piece>() != null)
                    {
                        ItemStand stand = StandOn(prefab);
                        if (stand != null && Counts(stand))
                        {
                            CountedNames.Add(prefab.name);
                            if (counted.Add(stand))
                            {
                                Stands.Add(new Counted(stand, SideOf(stand)));
                            }
                        }
                        ArmorStand armor = ArmorOn(prefab);
                        if (armor != null && HasSlots(armor))
                        {
                            ArmorNames.Add(prefab.name);
                            if (countedArmors.Add(armor))
                            {
                                Armors.Add(armor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The prefab names of the counted item stands.
        /// </summary>
        private static readonly HashSet<string> CountedNames = new HashSet<string>();

        /// <summary>
        /// The same, for the armour stands.
        /// </summary>
        private static readonly HashSet<string> ArmorNames = new HashSet<string>();

        /// <summary>
        /// The counted armour stands.
        /// </summary>
        private static readonly List<ArmorStand> Armors = new List<ArmorStand>();

        /// <summary>
        /// The armour stand on the prefab itself, else the first one among its children, inactive ones included.
        /// </summary>
        private static ArmorStand ArmorOn(GameObject prefab)
        {
            ArmorStand armor = prefab.GetComponent<ArmorStand>();
            return armor != null ? armor : prefab.GetComponentInChildren<ArmorStand>(true);
        }

        /// <summary>
        /// Whether an armour stand has any slot to take an item.
        /// </summary>
        private static bool HasSlots(ArmorStand armor)
        {
            return armor.m_slots != null && armor.m_slots.Count > 0;
        }

        /// <summary>
        /// Each name in the line, split at commas, semicolons, spaces and tabs, with empty ones skipped.
        /// </summary>
        internal static IEnumerable<string> Names(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                yield break;
            }
            // Spaces split names too, so a prefab name holding a space can never be listed. For
            // example "itemstand, itemstandh" gives itemstand and itemstandh.
            foreach (string name in line.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return name.Trim();
            }
        }

        /// <summary>
        /// The item stand on the prefab itself, else the first one among its children, inactive ones included.
        /// </summary>
        private static ItemStand StandOn(GameObject prefab)
        {
            ItemStand stand = prefab.GetComponent<ItemStand>();
            return stand != null ? stand : prefab.GetComponentInChildren<ItemStand>(true);
        }

        /// <summary>
        /// Whether a stand can be counted. It must not take its item by itself, its item must be removable, and it must grant no power.
        /// </summary>
        internal static bool Counts(ItemStand stand)
        {
            return stand != null && Counts(stand.m_autoAttach, stand.m_canBeRemoved, stand.m_guardianPower != null);
        }

        /// <summary>
        /// The same check, made from the three facts alone.
        /// </summary>
        internal static bool Counts(bool takesByItself, bool canBeRemoved, bool grantsPower)
        {
            return !takesByItself && canBeRemoved && !grantsPower;
        }

        /// <summary>
        /// The side a stand fits, from its orientation.
        /// </summary>
        internal static Fit SideOf(ItemStand stand)
        {
            return SideOf(stand.m_orientationType);
        }

        /// <summary>
        /// The side an orientation fits. When both bits or neither bit is set, the result is Both.
        /// </summary>
        internal static Fit SideOf(ItemStand.Orientation orientation)
        {
            // Orientation is a flag set. For example Flat | Wall gives Both, and a value with
            // neither bit also gives Both.
            bool flat = (orientation & ItemStand.Orientation.Flat) != 0;
            bool wall = (orientation & ItemStand.Orientation.Wall) != 0;
            if (flat == wall)
            {
                return Fit.Both;
            }
            return flat ? Fit.Flat : Fit.Wall;
        }

        /// <summary>
        /// The sides of the stands that take the item. A stand is asked only when its side is not yet in the result.
        /// </summary>
        internal static Fit Combine<T>(IEnumerable<T> stands, Func<T, Fit> side, Func<T, bool> takes)
        {
            Fit fit = Fit.None;
            foreach (T stand in stands)
            {
                Fit these = side(stand);
                // Once a side is in the result, stands of that side are not asked again. For
                // example after one Both stand takes the item, no other stand is asked.
                if ((fit & these) != these && takes(stand))
                {
                    fit |= these;
                }
            }
            return fit;
        }

        /// <summary>
        /// Works out which counted stands, and whether any counted armour stand, take the item made from the prefab.
        /// </summary>
        private static Fit Work(GameObject prefab, StandRule rule)
        {
            ItemDrop.ItemData copy = CopyOf(prefab);
            if (copy == null)
            {
                return Fit.None;
            }
            // A stand destroyed since it was read counts as no side and takes nothing, so it adds
            // nothing.
            Fit fit = Combine(
                Stands,
                counted => counted.Stand != null ? counted.Side : Fit.None,
                counted => counted.Stand != null && Takes(counted.Stand, copy, rule));
            // The armour check is skipped for items that cannot hang at all, which spares a walk
            // over every slot.
            if (Armors.Count > 0 && HangsOnArmorStand(copy))
            {
                // One armour stand that takes the item is enough.
                foreach (ArmorStand armor in Armors)
                {
                    if (armor != null && AnySlotTakes(armor, copy, rule))
                    {
                        fit |= Fit.Armor;
                        break;
                    }
                }
            }
            return fit;
        }

        /// <summary>
        /// A copy of the prefab's item, with the prefab set as its drop prefab. Returns nothing when the prefab has no item.
        /// </summary>
        private static ItemDrop.ItemData CopyOf(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData?.m_shared == null)
            {
                return null;
            }
            // A clone is used so that setting the drop prefab never changes the prefab's shared
            // item data.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // The checks look at the drop prefab, so the copy is given it.
            item.m_dropPrefab = prefab;
            return item;
        }

        /// <summary>
        /// Whether any slot of this armour stand takes the item.
        /// </summary>
        private static bool AnySlotTakes(ArmorStand armor, ItemDrop.ItemData item, StandRule rule)
        {
            foreach (ArmorStand.ArmorStandSlot slot in armor.m_slots)
            {
                if (slot != null && SlotTakes(armor, slot, item, rule))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether one slot takes the item. The game's own check is used when it was found and the rule asks for it. Otherwise, or when that check fails, the slot's own list of types decides.
        /// </summary>
        private static bool SlotTakes(ArmorStand armor, ArmorStand.ArmorStandSlot slot, ItemDrop.ItemData item, StandRule rule)
        {
            if (rule.Live && armorCanAttach != null)
            {
                try
                {
                    return armorCanAttach(armor, slot, item);
                }
                catch (Exception error)
                {
                    if (!armorWarned)
                    {
                        armorWarned = true;
                        // Only the first failure is reported; later ones fall back quietly. The
                        // report names the item from its drop prefab, which CopyOf always sets.
                        Warn?.Invoke("The game's armor stand check failed on " + item.m_dropPrefab.name + " (another mod's change to it?), so the slots' own lists are used for it, and for any other item it fails on: " + error.Message);
                    }
                }
            }
            return SlotAllows(slot.m_supportedTypes, item.m_shared.m_itemType, item.m_shared.m_attachOverride);
        }

        /// <summary>
        /// Whether a slot's list of types allows the item. An empty list allows everything, a missing list allows nothing, and the item's attach override counts in place of its type when it is set.
        /// </summary>
        internal static bool SlotAllows(IList<ItemDrop.ItemData.ItemType> supported, ItemDrop.ItemData.ItemType type, ItemDrop.ItemData.ItemType attachOverride)
        {
            if (supported == null)
            {
                return false;
            }
            if (supported.Count == 0)
            {
                return true;
            }
            // For example an item of type Chest whose override is Shoulder is allowed only where
            // Shoulder is listed.
            return supported.Contains(attachOverride != ItemDrop.ItemData.ItemType.None ? attachOverride : type);
        }

        /// <summary>
        /// Whether an item can hang on an armour stand at all. That is so when it is chest or leg armour, or when its prefab has an attach model.
        /// </summary>
        internal static bool HangsOnArmorStand(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_dropPrefab == null)
            {
                return false;
            }
            Transform visual = item.m_dropPrefab.transform;
            bool model = false;
            // Only direct children are looked at, and the loop stops at the first attach model.
            for (int child = 0; child < visual.childCount && !model; child++)
            {
                model = IsModelName(visual.GetChild(child).gameObject.name);
            }
            return HangsOnArmorStand(item.m_shared.m_itemType, model);
        }

        /// <summary>
        /// Whether a child object's name marks an attach model.
        /// </summary>
        internal static bool IsModelName(string name)
        {
            return name == "attach" || name == "attach_skin";
        }

        /// <summary>
        /// The same check, made from the item's type and whether it has a model.
        /// </summary>
        internal static bool HangsOnArmorStand(ItemDrop.ItemData.ItemType type, bool model)
        {
            return (type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs) || model;
        }

        /// <summary>
        /// Whether the stand takes the item. The game's own check is used when it was found and the rule asks for it. Otherwise, or when that check fails, the stand's lists decide.
        /// </summary>
        private static bool Takes(ItemStand stand, ItemDrop.ItemData item, StandRule rule)
        {
            if (rule.Live && canAttach != null)
            {
                try
                {
                    return canAttach(stand, item);
                }
                catch (Exception error)
                {
                    if (!warned)
                    {
                        warned = true;
                        Warn?.Invoke("The game's item stand check failed on " + item.m_dropPrefab.name + " (another mod's change to it?), so the stands' own lists are used for it, and for any other item it fails on: " + error.Message);
                    }
                }
            }
            return ByLists(stand, item);
        }

        /// <summary>
        /// The stand's lists, asked about the item: whether it has an attach model, its name and its type.
        /// </summary>
        internal static bool ByLists(ItemStand stand, ItemDrop.ItemData item)
        {
            return Decide(
                item.m_dropPrefab != null && item.m_dropPrefab.transform.Find("attach") != null,
                item.m_shared.m_name,
                item.m_shared.m_itemType,
                name => Named(stand.m_unsupportedItems, name),
                stand.m_supportedItems.Count,
                name => Named(stand.m_supportedItems, name),
                type => stand.m_supportedTypes.Contains(type));
        }

        /// <summary>
        /// The rule itself. An item with no attach model, or one that is refused by name, is not taken. Otherwise it is taken when nothing is listed, when it is listed by name, or when its type is allowed.
        /// </summary>
        internal static bool Decide(bool hasModel, string name, ItemDrop.ItemData.ItemType type, Func<string, bool> refused, int listedCount, Func<string, bool> listed, Func<ItemDrop.ItemData.ItemType, bool> typeAllowed)
        {
            if (!hasModel || refused(name))
            {
                return false;
            }
            // A refusal by name wins over everything, even when the item is listed by name or its
            // type is allowed.
            return listedCount == 0 || listed(name) || typeAllowed(type);
        }

        /// <summary>
        /// Whether the item's shared name is among the items listed.
        /// </summary>
        private static bool Named(List<ItemDrop> list, string name)
        {
            foreach (ItemDrop entry in list)
            {
                // Entries match by shared name, so every prefab sharing that name is matched as
                // well.
                if (entry != null && entry.m_itemData?.m_shared?.m_name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A counted stand and the side it fits.
        /// </summary>
        private readonly struct Counted
        {
            internal readonly ItemStand Stand;
            internal readonly Fit Side;

            internal Counted(ItemStand stand, Fit side)
            {
                Stand = stand;
                Side = side;
            }
        }
    }
}
