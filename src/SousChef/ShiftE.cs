/*
 * Limits which raw food E or Shift + E places on a cooking station by patching three game methods
 * that run in sequence. The Player.Interact prefix records a local player's press and its alt
 * flag, and the CookingStation.OnInteract prefix marks the station as Picking when the list
 * applies there. For that marked station only, the FindCookableItem prefix replaces the game's
 * choice with the first carried food the list allows. Static fields carry this state between the
 * patches, and finalizers clear it. Read derives per-food verdicts from recipes and station
 * conversions and caches them, and a missing or failing patch sets Lost, which stops the filtering
 * for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SousChef
{
    /// <summary>Keeps what E and Shift + E put on a cooking station to the foods the list allows.</summary>
    internal static class ShiftE
    {
        /// <summary>
        /// Set by the Player.Interact prefix while the local player's press is being handled, and
        /// read by the station prefix; the finalizer sets it back to false.
        /// </summary>
        internal static bool Pressing;
        /// <summary>
        /// The third argument of the Player.Interact call, kept so AppliesAt can tell a plain E
        /// from a Shift + E press.
        /// </summary>
        internal static bool Alt;
        /// <summary>
        /// The station whose FindCookableItem the list controls during the current press; null
        /// means the game's own pick runs.
        /// </summary>
        internal static CookingStation Picking;
        /// <summary>
        /// True when the list left out every food while the game would have placed one; the station
        /// postfix reads it to show a message.
        /// </summary>
        internal static bool LeftOut;
        /// <summary>
        /// readDb, readScene, readPrint and the read counts below form Read's cache key: the
        /// ObjectDB and ZNetScene instances, the recipe fingerprint, and the list sizes, with -1
        /// for a missing list.
        /// </summary>
        private static object readDb;
        private static object readScene;
        private static long readPrint;
        /// <summary>
        /// Seconds between fingerprint checks while the rest of the cache key is unchanged, so
        /// recipes edited in place without a count change are still noticed.
        /// </summary>
        private const float PrintEvery = 2f;
        /// <summary>
        /// Keeps Lose down to a single warning per session.
        /// </summary>
        private static bool lostSaid;

        /// <summary>
        /// Raw-or-cooked verdicts keyed by item prefab name; each rebuild replaces the whole
        /// dictionary instead of editing it.
        /// </summary>
        private static Dictionary<string, FoodVerdict> verdicts = new Dictionary<string, FoodVerdict>(StringComparer.Ordinal);
        /// <summary>
        /// One entry per station prefab, holding its kind and the prefab names it cooks; several
        /// entries can share a kind.
        /// </summary>
        private static List<KeyValuePair<StationKind, string[]>> stationFoods = new List<KeyValuePair<StationKind, string[]>>();
        /// <summary>
        /// Maps the prefab name of each cookable input to its ItemDrop, so Summary can run Allowed
        /// and show localized names.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> foodItems = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        private static int readRecipes = -1;
        private static int readPrefabs = -1;
        private static int readItems = -1;
        /// <summary>
        /// Before any ObjectDB or scene exists, these initial values already match the cache key,
        /// so Read's fingerprint check returns 0 equal to readPrint and nothing is rebuilt.
        /// </summary>
        private static float printAt = -10f;

        internal static readonly MethodBase PlayerInteract = typeof(Player).GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(GameObject), typeof(bool), typeof(bool) }, null);
        /// <summary>
        /// Returning yields null unless FindCookableItem returns ItemDrop.ItemData, so a signature
        /// with another return type counts as missing and the prefix's __result type stays valid.
        /// </summary>
        internal static readonly MethodBase FindCookable = Returning(typeof(CookingStation).GetMethod("FindCookableItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Inventory) }, null), typeof(ItemDrop.ItemData));
        internal static readonly MethodBase OnInteract = typeof(CookingStation).GetMethod("OnInteract", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Humanoid) }, null);

        /// <summary>
        /// Set once any hook is missing or fails to patch, and nothing here clears it; Tick and the
        /// patch prefixes check it before acting.
        /// </summary>
        internal static bool Lost { get; private set; }

        private static MethodBase Returning(MethodInfo method, Type type)
        {
            if (method == null || method.ReturnType != type) return null;
            return method;
        }

        /// <summary>
        /// Receives the list of absent optional features, and adds one entry if any of the three
        /// reflected methods was not found.
        /// </summary>
        internal static void Resolve(List<string> missingOptional)
        {
            if (PlayerInteract == null || FindCookable == null || OnInteract == null)
            {
                Lose("the game's pick of food for E, or its E press, isn't where this version expects it");
                missingOptional.Add("the game's pick of food for E (Shift + E's list is off; the rest of Sous Chef works)");
            }
        }

        /// <summary>
        /// Serves as each patch class's Harmony Prepare: returning false makes Harmony skip that
        /// patch, and a missing target also turns the list off.
        /// </summary>
        internal static bool Prepare(MethodBase target, string what)
        {
            if (target != null) return true;
            Lose(what + " isn't where this version expects it");
            return false;
        }

        /// <summary>
        /// Harmony Cleanup for the three patches. When patching failed, it removes this Harmony
        /// instance's patches from that method, ignoring any error while doing so. It then marks
        /// the feature lost and returns null so Harmony does not rethrow the exception.
        /// </summary>
        internal static Exception Patching(MethodBase original, Exception error, Harmony harmony)
        {
            // With no error, returning null leaves the successful patch in place.
            if (error == null) return null;
            try
            {
                if (original != null && harmony != null)
                    harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception) { }
            Lose($"its patch of {original?.Name ?? "a game method"} couldn't be applied ({error.GetType().Name}: {error.Message})");
            return null;
        }

        private static void Lose(string why)
        {
            Lost = true;
            // Lost is set on every call, but only the first reason is logged.
            if (lostSaid) return;
            lostSaid = true;
            try
            {
                Module.Log?.LogWarning("Shift + E's list is off for this session: " + why + ". E and Shift + E put food on as in the game; the rest of Sous Chef is not affected.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Brings the cache up to date outside a press; it does nothing once the feature is lost,
        /// while no scene exists, or when the list is off.
        /// </summary>
        internal static void Tick()
        {
            if (!Lost && ZNetScene.instance != null && Settings.ListPresses.Value != ListPress.Off)
                Read();
        }

        /// <summary>
        /// Any kind not named here uses the ListOther setting.
        /// </summary>
        internal static bool Follows(StationKind kind)
        {
            switch (kind)
            {
                case StationKind.Spit: return Settings.ListSpit.Value;
                case StationKind.Iron: return Settings.ListIron.Value;
                case StationKind.Oven: return Settings.ListOven.Value;
                case StationKind.Foundry: return Settings.ListFoundry.Value;
                default: return Settings.ListOther.Value;
            }
        }

        /// <summary>
        /// True only when the station is non-null, the ListPresses setting covers this press type,
        /// and the station's kind follows the list.
        /// </summary>
        internal static bool AppliesAt(CookingStation station, bool alt)
        {
            return station != null
                && ShiftEList.Applies(Settings.ListPresses.Value, alt)
                && Follows(Kinds.Of(Utils.GetPrefabName(station.gameObject)));
        }

        /// <summary>
        /// Refreshes the cache, then matches the food three ways, by prefab name, item name token
        /// and localized name, so entries in the Also and Never settings can use any of them. A
        /// food Read never classified gets a null verdict, and ShiftEList.Allowed weighs that
        /// verdict together with the ListStartFrom setting and both name lists.
        /// </summary>
        internal static bool Allowed(ItemDrop food)
        {
            if (food == null) return false;
            Read();
            string prefab = food.gameObject.name;
            string token = food.m_itemData?.m_shared?.m_name ?? string.Empty;
            string shown = Localized(token);
            bool? verdict = verdicts.TryGetValue(prefab, out FoodVerdict found) ? found.On : (bool?)null;
            return ShiftEList.Allowed(Settings.ListStartFrom.Value, verdict,
                ShiftEList.Names(ShiftEList.Read(Settings.ListAlso.Value), prefab, token, shown),
                ShiftEList.Names(ShiftEList.Read(Settings.ListNever.Value), prefab, token, shown));
        }

        /// <summary>
        /// Gives ShiftEList.Pick two tests per conversion index: whether the inventory holds that
        /// input, and whether the list allows it. The first test also stores the found inventory
        /// item in carried, so the returned index must be one whose has-item test ran and passed.
        /// gameWould comes back from ShiftEList.Pick.
        /// </summary>
        internal static ItemDrop.ItemData Pick(CookingStation station, Inventory inventory, out bool gameWould)
        {
            gameWould = false;
            List<CookingStation.ItemConversion> conversions = station.m_conversion;
            // Without conversions or an inventory nothing is placed, and gameWould stays false.
            if (conversions == null || inventory == null) return null;
            var carried = new ItemDrop.ItemData[conversions.Count];
            int index = ShiftEList.Pick(conversions.Count,
                i => conversions[i]?.m_from != null && (carried[i] = inventory.GetItem(conversions[i].m_from.m_itemData.m_shared.m_name, -1, false)) != null,
                i => Allowed(conversions[i].m_from),
                out gameWould);
            if (index < 0) return null;
            return carried[index];
        }

        /// <summary>
        /// A prefab counts as raw food only if it has a verdict and, when any station kind follows
        /// the list, a following station cooks it. For example, a food cooked only on an oven
        /// returns false while the spit follows and the oven does not. When no kind follows, every
        /// food with a verdict returns true.
        /// </summary>
        internal static bool IsRawFood(string prefab)
        {
            Read();
            if (prefab == null || !verdicts.ContainsKey(prefab)) return false;
            bool anyFollows = false;
            foreach (KeyValuePair<StationKind, string[]> foods in stationFoods)
            {
                if (!Follows(foods.Key)) continue;
                anyFollows = true;
                if (Array.IndexOf(foods.Value, prefab) >= 0) return true;
            }
            return !anyFollows;
        }

        /// <summary>
        /// Builds the settings window text by splitting each food cooked by a following station
        /// into placed and left lists with Allowed, then sorting the localized names under the
        /// current culture.
        /// </summary>
        internal static string Summary()
        {
            if (Settings.ListPresses.Value == ListPress.Off)
                return "Off: E and Shift + E put on food as in the game.";
            Read();
            // An empty verdict set means Read has found nothing to classify yet, for example while
            // no ObjectDB exists.
            if (verdicts.Count == 0)
                return "The game's recipes are read once its items are loaded (in a world, or at the main menu).";
            // A set, so a food cooked by several following stations is listed once.
            var followed = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<StationKind, string[]> foods in stationFoods)
                if (Follows(foods.Key)) followed.UnionWith(foods.Value);
            if (followed.Count == 0)
                return "No cooking station follows the list: E and Shift + E put on food as in the game.";
            var putsOn = new List<string>();
            var leaves = new List<string>();
            foreach (string prefab in followed)
            {
                if (foodItems.TryGetValue(prefab, out ItemDrop item) && item != null)
                    (Allowed(item) ? putsOn : leaves).Add(Localized(item.m_itemData.m_shared.m_name));
            }
            putsOn.Sort(StringComparer.CurrentCultureIgnoreCase);
            leaves.Sort(StringComparer.CurrentCultureIgnoreCase);
            return "Puts on: " + (putsOn.Count > 0 ? string.Join(", ", putsOn) : "nothing")
                + ".\nLeaves in your bag: " + (leaves.Count > 0 ? string.Join(", ", leaves) : "nothing") + ".";
        }

        /// <summary>
        /// Rebuilds verdicts, stationFoods and foodItems when the cache key changes. A new ObjectDB
        /// or ZNetScene instance, or a changed list size, rebuilds at once. When those are equal,
        /// the fingerprint is recomputed at most every PrintEvery seconds, and a different value
        /// also triggers a rebuild.
        /// </summary>
        private static void Read()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            int recipes = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
            int items = db != null && db.m_items != null ? db.m_items.Count : -1;
            int prefabs = scene != null && scene.m_prefabs != null ? scene.m_prefabs.Count : -1;
            if (readDb == (object)db && readScene == (object)scene && readRecipes == recipes && readItems == items && readPrefabs == prefabs)
            {
                if (Time.unscaledTime - printAt < PrintEvery) return;
                printAt = Time.unscaledTime;
                // Same fingerprint, so the cached data stands.
                if (Print(db) == readPrint) return;
            }
            // The key is updated before the rebuild. New verdict and station collections are
            // assigned at the end, while foodItems is cleared and refilled in place.
            printAt = Time.unscaledTime;
            readPrint = Print(db);
            readDb = db;
            readScene = scene;
            readRecipes = recipes;
            readItems = items;
            readPrefabs = prefabs;

            var newVerdicts = new Dictionary<string, FoodVerdict>(StringComparer.Ordinal);
            var newStationFoods = new List<KeyValuePair<StationKind, string[]>>();
            foodItems.Clear();
            // Without recipes the cache becomes empty, and the stored key prevents another rebuild
            // until the game data changes.
            if (db == null || db.m_recipes == null)
            {
                verdicts = newVerdicts;
                stationFoods = newStationFoods;
                return;
            }

            // Each recipe is reduced to whether it is enabled plus the prefab names of its
            // ingredients, the input RawOrCooked.Count takes.
            var recipeUses = new List<RecipeUse>();
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null) continue;
                var resources = new List<string>();
                if (recipe.m_resources != null)
                    foreach (Piece.Requirement req in recipe.m_resources)
                        if (req?.m_resItem != null) resources.Add(req.m_resItem.gameObject.name);
                recipeUses.Add(new RecipeUse { Enabled = recipe.m_enabled, Resources = resources });
            }

            var conversionUses = new List<ConversionUse>();
            // One prefab can carry a CookingStation, a Smelter and a Fermenter together, so each
            // component is checked separately.
            foreach (GameObject prefab in StationPrefabs(db, scene))
            {
                string name = Utils.GetPrefabName(prefab);
                CookingStation cs = prefab.GetComponent<CookingStation>();
                if (cs != null && cs.m_conversion != null)
                {
                    var foods = new List<string>();
                    foreach (CookingStation.ItemConversion conv in cs.m_conversion)
                    {
                        if (conv?.m_from == null) continue;
                        string from = conv.m_from.gameObject.name;
                        // When several stations cook the same input name, the last one scanned
                        // sets the ItemDrop; any ItemDrop with that name serves Summary.
                        foodItems[from] = conv.m_from;
                        foods.Add(from);
                        // Only cooking station conversions are tagged Cooking; the smelter and
                        // fermenter conversions below count as Other uses of an input.
                        conversionUses.Add(new ConversionUse { Station = name, Kind = UseKind.Cooking, From = from, To = conv.m_to != null ? conv.m_to.gameObject.name : string.Empty });
                    }
                    newStationFoods.Add(new KeyValuePair<StationKind, string[]>(Kinds.Of(name), foods.ToArray()));
                }
                Smelter smelter = prefab.GetComponent<Smelter>();
                if (smelter != null && smelter.m_conversion != null)
                {
                    foreach (Smelter.ItemConversion conv in smelter.m_conversion)
                        if (conv?.m_from != null)
                            conversionUses.Add(new ConversionUse { Station = name, Kind = UseKind.Other, From = conv.m_from.gameObject.name, To = conv.m_to != null ? conv.m_to.gameObject.name : string.Empty });
                }
                Fermenter fermenter = prefab.GetComponent<Fermenter>();
                if (fermenter != null && fermenter.m_conversion != null)
                {
                    foreach (Fermenter.ItemConversion conv in fermenter.m_conversion)
                        if (conv?.m_from != null)
                            conversionUses.Add(new ConversionUse { Station = name, Kind = UseKind.Other, From = conv.m_from.gameObject.name, To = conv.m_to != null ? conv.m_to.gameObject.name : string.Empty });
                }
            }

            // One verdict per raw food; if a Raw name repeats, the last one is kept.
            foreach (FoodVerdict verdict in RawOrCooked.Count(recipeUses, conversionUses))
                newVerdicts[verdict.Raw] = verdict;
            verdicts = newVerdicts;
            stationFoods = newStationFoods;
            if (newVerdicts.Count > 0)
                Module.Log?.LogInfo("Shift + E's list, as the game's recipes use each raw food (raw uses / cooked uses): "
                    + string.Join(", ", newVerdicts.Values.Select(v => $"{v.Raw} {(v.On ? "on" : "off")} {v.RawUses}/{v.CookedUses}")));
        }

        /// <summary>
        /// Fingerprints recipe enabled states and ingredient identities in order. Each step
        /// multiplies by 31 and adds 1 for a null recipe, 3 for an enabled one or 5 for a disabled
        /// one, then each ingredient's instance id, or 7 when there is none. For example, one
        /// enabled recipe with no resources gives 17*31+3 = 530.
        /// </summary>
        private static long Print(ObjectDB db)
        {
            if (db == null || db.m_recipes == null) return 0L;
            long print = 17L;
            foreach (Recipe recipe in db.m_recipes)
            {
                print = print * 31L + (recipe == null ? 1L : recipe.m_enabled ? 3L : 5L);
                if (recipe?.m_resources != null)
                    foreach (Piece.Requirement req in recipe.m_resources)
                        print = print * 31L + (req?.m_resItem != null ? req.m_resItem.GetInstanceID() : 7);
            }
            return print;
        }

        /// <summary>
        /// Yields each scene prefab, then each build piece from any item's piece table, skipping
        /// nulls and names already yielded, so a piece present in both places is scanned once. db
        /// must be non-null, which Read checks before calling.
        /// </summary>
        private static IEnumerable<GameObject> StationPrefabs(ObjectDB db, ZNetScene scene)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (scene != null && scene.m_prefabs != null)
                foreach (GameObject prefab in scene.m_prefabs)
                    if (prefab != null && seen.Add(prefab.name))
                        yield return prefab;
            if (db.m_items == null) yield break;
            foreach (GameObject item in db.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;
                foreach (GameObject piece in table.m_pieces)
                    if (piece != null && seen.Add(piece.name))
                        yield return piece;
            }
        }

        /// <summary>
        /// Returns the token unchanged, or empty for null, when there is nothing to localize or no
        /// Localization instance yet.
        /// </summary>
        private static string Localized(string token)
        {
            if (string.IsNullOrEmpty(token) || Localization.instance == null) return token ?? string.Empty;
            return Localization.instance.Localize(token);
        }
    }

    /// <summary>
    /// Brackets the game's interact call. The prefix runs before Player.Interact and the finalizer
    /// after it, even if it throws, so Pressing is true only while the local player's interaction
    /// is being handled.
    /// </summary>
    [HarmonyPatch]
    internal static class ShiftEPress
    {
        private static bool Prepare() => ShiftE.Prepare(ShiftE.PlayerInteract, "the game's E press (Player.Interact)");

        private static MethodBase TargetMethod() => ShiftE.PlayerInteract;

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => ShiftE.Patching(original, ex, harmony);

        private static void Prefix(Player __instance, bool __2)
        {
            // Only the local player's presses count, so interact calls for anyone else leave the
            // filtering off.
            ShiftE.Pressing = Module.IsOn && !ShiftE.Lost && __instance != null && __instance == Player.m_localPlayer;
            ShiftE.Alt = __2;
        }

        private static void Finalizer()
        {
            ShiftE.Pressing = false;
            ShiftE.Alt = false;
        }
    }

    /// <summary>
    /// Decides for each interaction whether this station's food pick follows the list, and
    /// afterwards tells the player when the list left everything out.
    /// </summary>
    [HarmonyPatch]
    internal static class ShiftEStation
    {
        private static bool Prepare() => ShiftE.Prepare(ShiftE.OnInteract, "the cooking station's E (CookingStation.OnInteract)");

        private static MethodBase TargetMethod() => ShiftE.OnInteract;

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => ShiftE.Patching(original, ex, harmony);

        private static void Prefix(CookingStation __instance, Humanoid __0, bool __runOriginal)
        {
            // Cleared first, so a station marked by an earlier call cannot carry over.
            ShiftE.Picking = null;
            ShiftE.LeftOut = false;
            // __runOriginal is false when another prefix has already cancelled OnInteract; the
            // game's pick then won't run, so nothing is marked.
            if (!__runOriginal || !Module.IsOn || ShiftE.Lost || !ShiftE.Pressing || __0 == null || __0 != Player.m_localPlayer)
                return;
            bool alt = ShiftE.Alt;
            // Runs inside Module.Guard; Picking stays null unless AppliesAt returns true.
            Module.Guard("keeping Shift + E to its list", () =>
            {
                if (ShiftE.AppliesAt(__instance, alt))
                    ShiftE.Picking = __instance;
            });
        }

        private static void Postfix(CookingStation __instance)
        {
            // Speaks only for the station marked in this press, and only when ShiftEPick set
            // LeftOut; the wording depends on whether plain E also uses the list.
            if (Module.IsOn && ShiftE.Picking == __instance && ShiftE.LeftOut && Settings.ListSay.Value)
            {
                Module.Guard("saying why E put nothing on", () =>
                {
                    DrareVex.Kit.Say.Center(Settings.ListPresses.Value == ListPress.AnyE ? "Nothing you carry is on the list" : "Nothing you carry is on Shift + E's list");
                });
            }
        }

        /// <summary>
        /// Clears the state even if OnInteract threw, so a FindCookableItem call outside a press
        /// gets the game's pick.
        /// </summary>
        private static void Finalizer()
        {
            ShiftE.Picking = null;
            ShiftE.LeftOut = false;
        }
    }

    /// <summary>What E puts on next: with the list in charge, the first food the list and the station allow that the inventory holds.</summary>
    [HarmonyPatch]
    internal static class ShiftEPick
    {
        private static bool Prepare() => ShiftE.Prepare(ShiftE.FindCookable, "the game's pick of food for E (CookingStation.FindCookableItem)");

        private static MethodBase TargetMethod() => ShiftE.FindCookable;

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) => ShiftE.Patching(original, ex, harmony);

        /// <summary>
        /// The game's pick runs unless this exact station was marked by the OnInteract prefix.
        /// picked is set only at the end of the guarded body, so if ShiftE.Pick does not complete,
        /// the game's method runs. Otherwise __result holds the list's choice, possibly null, and
        /// returning false skips the game's method.
        /// </summary>
        private static bool Prefix(CookingStation __instance, Inventory __0, ref ItemDrop.ItemData __result)
        {
            if (!Module.IsOn || ShiftE.Lost || ShiftE.Picking == null || ShiftE.Picking != __instance)
                return true;
            bool picked = false;
            ItemDrop.ItemData found = null;
            bool gameWouldHavePut = false;
            Module.Guard("keeping Shift + E to its list", () =>
            {
                found = ShiftE.Pick(__instance, __0, out gameWouldHavePut);
                picked = true;
            });
            if (!picked)
                return true;
            // For example, carrying only foods named in the Never setting leaves found null while
            // the game would have placed one, so the postfix shows its message.
            ShiftE.LeftOut = found == null & gameWouldHavePut;
            __result = found;
            return false;
        }
    }
}
