/*
 * Fills game stations (smelters, kilns, fires, cooking stations and ovens, fermenters, shield
 * generators and ballistas) when the local player uses one empty-handed, first from what the
 * player carries and then by asking chests. Each Harmony prefix checks that the use is an
 * empty-handed one by the local player, builds a Stations.Feed and hands it to Stations.Press. A
 * Feed gives the accepted kinds, the room left and how to add one item over RPC. Press takes
 * matching items from the inventory at once and starts a Supply request for the rest. When that
 * request completes, Arrived reads the room again and moves items in, and only one request is
 * outstanding at a time. Without the fill key, a player who carries a matching item is left to the
 * game's own handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CraftFromChests
{
    /// <summary>
    /// Holds the single outstanding chest request and the builders that turn each station type into
    /// a Feed, so the press logic never needs to know which station it works on.
    /// </summary>
    internal static class Stations
    {
        // Our last ask that has not come back; a second tap must not open a second trip for what is
        // already on the way.
        private static Request pending;
        /// <summary>
        /// The station the pending request was started for. A repeat press there reports true, so
        /// the game does nothing. A press at any other station while the request is unfinished
        /// returns false, so the game's own handling runs.
        /// </summary>
        private static Component pendingFor;

        /// <summary>
        /// Both the module and the FillStations setting must be on. Arrived checks this again, so
        /// turning it off while a request is out drops the delivery.
        /// </summary>
        internal static bool On { get { return Module.IsOn && Settings.FillStations.Value; } }

        /// <summary>
        /// Chooses between fill mode (all room, inventory first) and the single-item ask from
        /// chests in PressHere.
        /// </summary>
        internal static bool Filling { get { return Settings.Held(Settings.FillKey.Value); } }

        /// <summary>
        /// Describes one station through delegates, so PressHere and Arrived work the same way for
        /// every station type. Room is a delegate because Arrived must read it again after the
        /// station may have changed.
        /// </summary>
        internal sealed class Feed
        {
            internal Component Station;
            internal ZNetView View;
            internal List<ItemDrop> Kinds;
            internal Func<int> Room;         // what still fits
            internal Action<ItemDrop, bool> AddOne;
            internal bool OneKind;           // only the first kind found is taken
            /// <summary>
            /// Checked before a late reply is delivered, so a station or view that is gone gets
            /// nothing.
            /// </summary>
            internal bool Valid { get { return Station != null && View != null && View.IsValid(); } }
        }

        /// <summary>
        /// Clears askedChests, runs PressHere inside LastOne.AtStation, and calls LastOne.Used only
        /// when PressHere actually started a chest request. The static flag is how the delegate
        /// reports that back.
        /// </summary>
        internal static bool Press(Feed feed, Humanoid user, bool fill)
        {
            askedChests = false;
            bool result = LastOne.AtStation(delegate { return PressHere(feed, user, fill); });
            if (askedChests) LastOne.Used(LastOneUse.Stations);
            return result;
        }

        /// <summary>
        /// Set only by PressHere, just before Supply.Start; read by Press right after the call
        /// returns.
        /// </summary>
        private static bool askedChests;

        private static bool PressHere(Feed feed, Humanoid user, bool fill)
        {
            // A reply is still on its way: a tap at the same station is taken with nothing done
            if (pending != null && !pending.Finished) return ReferenceEquals(pendingFor, feed.Station);
            // A finished request no longer blocks, so it is dropped before a new one can start.
            pending = null;
            pendingFor = null;

            // Read once here; the inventory loop and the chest loop both count down this local
            // copy.
            int capacity = feed.Room();
            // A full station, or one that accepts no kinds, returns false so the game handles the
            // press.
            if (capacity <= 0 || feed.Kinds.Count == 0) return false;

            Inventory inventory = user.GetInventory();
            // Per-kind counts of what came from the inventory, used for the "added" message.
            Dictionary<ItemDrop, int> taken = new Dictionary<ItemDrop, int>();
            ItemDrop chosen = null;

            // First what the player carries
            if (fill)
            {
                foreach (ItemDrop kind in feed.Kinds)
                {
                    if (capacity <= 0) break;
                    // For a OneKind station, once a kind has gone in, every other kind is skipped.
                    // A ballista therefore never mixes ammo from two stacks of different kinds.
                    if (feed.OneKind && chosen != null && kind != chosen) continue;

                    string name = kind.m_itemData.m_shared.m_name;
                    // The list is snapshotted because RemoveOneItem changes the inventory during
                    // the loop. Only stacks whose world level is at least the game's current one
                    // are used.
                    foreach (ItemDrop.ItemData stack in inventory.GetAllItems().Where(each => each.m_shared.m_name == name && each.m_worldLevel >= Game.m_worldLevel).ToList())
                    {
                        // For example, with room 10 and a stack of 25, ten items are moved one at
                        // a time, and the next stack sees capacity 0.
                        int share = Mathf.Min(capacity, stack.m_stack);
                        for (int i = 0; i < share; i++)
                        {
                            // The cheated flag is read before the removal so the value passed on
                            // belongs to the item being removed.
                            bool wasCheated = stack.m_cheated;
                            // A failed removal ends this stack; the outer loop moves on to the
                            // next stack.
                            if (!inventory.RemoveOneItem(stack)) break;
                            feed.AddOne(kind, wasCheated);
                            capacity--;
                            taken.TryGetValue(kind, out int count);
                            taken[kind] = count + 1;
                        }
                    }
                    if (feed.OneKind && taken.ContainsKey(kind)) chosen = kind;
                }
            }

            // Then the chests, what they can spare first
            Dictionary<string, int> wanted = new Dictionary<string, int>();
            {
                // In fill mode chests are asked for all remaining room, for example room 50 less
                // 10 taken from the inventory gives 40. Otherwise at most one item is asked for.
                int missing = fill ? capacity : (taken.Count > 0 ? 0 : Mathf.Min(capacity, 1));
                // Round 0 takes only what Stock.LeavingOneOf reports for the name. Round 1 runs
                // only when LastOne.LiftedNow and takes the rest of Stock.Of. For example, with Of
                // 20, LeavingOneOf 15 and 18 missing, round 0 asks 15 and round 1 asks min(3, 5) =
                // 3.
                for (int round = 0; round < 2 && missing > 0; round++)
                {
                    if (round == 1 && !LastOne.LiftedNow) break;
                    foreach (ItemDrop kind in feed.Kinds)
                    {
                        if (missing <= 0) break;
                        if (feed.OneKind && chosen != null && kind != chosen) continue;

                        string name = kind.m_itemData.m_shared.m_name;
                        int reserve = Stock.LeavingOneOf(name);
                        int share = Mathf.Min(missing, (round == 0 ? reserve : Stock.Of(name) - reserve));
                        if (share <= 0) continue;

                        // Keyed by the shared item name and summed across both rounds, so a kind
                        // asked for in each round ends up as one entry.
                        wanted.TryGetValue(name, out int count);
                        wanted[name] = count + share;
                        missing -= share;
                        // The first kind that chests can supply fixes the kind for a OneKind
                        // station, so later kinds and round 1 ask only for it.
                        if (feed.OneKind) chosen = kind;
                    }
                }
            }

            // What went in from the player's own inventory is announced whether or not a chest has any
            if (taken.Count > 0) Say(taken, false);

            // When nothing is asked from chests, the press counts as handled only if the inventory
            // supplied something. Otherwise the game's own handling runs.
            if (wanted.Count == 0) return taken.Count > 0;

            // The station is remembered and askedChests is set before Supply.Start. The returned
            // request becomes pending, and its callback reaches Arrived with this same Feed.
            pendingFor = feed.Station;
            askedChests = true;
            pending = Supply.Start(wanted, delegate(Request request) { Arrived(feed, request); });
            return true;
        }

        /// <summary>
        /// Clears the pending fields first, so whatever happens next, the following press is not
        /// held back. It returns early when the feature is off or the station is no longer valid.
        /// </summary>
        private static void Arrived(Feed feed, Request request)
        {
            pending = null;
            pendingFor = null;
            if (!On || !feed.Valid) return;

            // Which chests hold what might have changed by now, and how much still fits
            request.Refresh();
            // Read fresh because other players or the game may have filled the station meanwhile.
            int capacity = feed.Room();
            Dictionary<ItemDrop, int> added = new Dictionary<ItemDrop, int>();

            try
            {
                foreach (ItemDrop kind in feed.Kinds)
                {
                    string name = kind.m_itemData.m_shared.m_name;
                    // Kinds whose name was not requested are skipped, as is a kind already handled
                    // and everything once the room is used up.
                    if (capacity <= 0 || !request.Wanted.TryGetValue(name, out int need) || added.ContainsKey(kind)) continue;

                    // What has not arrived yet is taken straight from the chests
                    int arrived = Mathf.Min(request.ArrivedByName(name), need);
                    int lifted = 0;
                    for (; lifted < need - arrived && capacity > 0 && request.Remove(name, 1) == 1; lifted++, capacity--)
                    {
                        feed.AddOne(kind, false);
                    }

                    // What has already arrived is taken from the player's inventory
                    Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
                    // With no local player, no inventory is touched and only the chest part
                    // counts.
                    int lack = inventory != null ? Mathf.Min(arrived, need - lifted) : 0;
                    while (lack > 0 && capacity > 0)
                    {
                        // The inventory is searched again on each pass, because a removal can
                        // empty the stack found last time.
                        ItemDrop.ItemData stack = inventory.GetAllItems().FirstOrDefault(each => each.m_shared.m_name == name && each.m_worldLevel >= Game.m_worldLevel);
                        // The cheated flag is taken before removal, as in PressHere, and is false
                        // when no stack was found.
                        bool wasCheated = stack != null && stack.m_cheated;
                        if (stack == null || !inventory.RemoveOneItem(stack)) break;
                        feed.AddOne(kind, wasCheated);
                        lack--;
                        capacity--;
                        lifted++;
                    }
                    // Holds the total that went in per kind, from chests and inventory together,
                    // for the message.
                    if (lifted > 0) added[kind] = lifted;
                }
            }
            finally
            {
                // Send sits in finally so it runs even if an RPC or a removal throws while items
                // are being moved.
                request.Send();
            }

            if (added.Count > 0) Say(added, true);
            else Messages.Short(request, "anything for it");
        }

        // The game's own "added" line for what went in
        private static void Say(Dictionary<ItemDrop, int> added, bool fromChests)
        {
            // Builds one "$msg_added count name" line per kind and localizes them together. For
            // example, coal 3 and copper 2 give two lines, and Arrived's call adds "(from
            // chests)".
            string raw = string.Join("\n", added.Select(each => string.Format("$msg_added {0} {1}", each.Value, each.Key.m_itemData.m_shared.m_name)));
            Messages.Center(Localization.instance.Localize(raw) + (fromChests ? " (from chests)" : string.Empty));
        }

        // Add-on to the station's own prompt
        internal static string Hint(string text)
        {
            // The prompt is returned unchanged when the feature or the hint is off, the prompt is
            // empty, or the fill key has no main key.
            if (!On || !Settings.StationHint.Value || string.IsNullOrEmpty(text) || Settings.FillKey.Value.MainKey == KeyCode.None) return text;

            // Left/right qualifiers are stripped, so a key name such as LeftShift shows as Shift.
            string key = Settings.FillKey.Value.ToString().Replace("Left", string.Empty).Replace("Right", string.Empty);
            return text + Localization.instance.Localize("\n[<color=yellow><b>" + key + " + $KEY_Use</b></color>] Fill from what you carry and the chests");
        }

        // The ore the smelter allows; a charcoal kiln only takes the configured woods
        internal static Feed Smelter(Smelter smelter)
        {
            // Kinds are the conversion inputs the smelter's own check allows, narrowed to the
            // Settings.KilnWoods names for the prefab charcoal_kiln. Room is the maximum ore less
            // the queue size, and each item goes in through RPC_AddOre with its prefab name and
            // cheated flag.
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.SmelterView, smelter);
            string[] kiln = Utils.GetPrefabName(smelter.gameObject) == "charcoal_kiln" ? Settings.KilnWoods() : null;
            return new Feed
            {
                Station = smelter,
                View = view,
                Kinds = smelter.m_conversion.Where(conversion => conversion != null && conversion.m_from != null).Select(conversion => conversion.m_from).Where(from => GameHooks.Call<bool>(GameHooks.SmelterAllows, smelter, from.gameObject.name)).Where(from => kiln == null || kiln.Contains(from.gameObject.name)).ToList(),
                Room = delegate { return smelter.m_maxOre - GameHooks.Call<int>(GameHooks.SmelterQueueSize, smelter); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddOre", kind.gameObject.name, cheated); }
            };
        }

        // The smelter's own fuel
        internal static Feed SmelterFuel(Smelter smelter)
        {
            // Fuel takes no cheated flag; each item is one RPC_AddFuel call, and room comes from
            // FuelRoom.
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.SmelterView, smelter);
            return new Feed
            {
                Station = smelter,
                View = view,
                Kinds = new List<ItemDrop> { smelter.m_fuelItem },
                Room = delegate { return FuelRoom(GameHooks.Call<float>(GameHooks.SmelterFuel, smelter), smelter.m_maxFuel); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddFuel"); }
            };
        }

        // Fuel for a fire
        internal static Feed Fire(Fireplace fire)
        {
            // The fire's room comes from the fuel float stored in its ZDO and is stepped out by
            // FireRoom.
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.FireplaceView, fire);
            return new Feed
            {
                Station = fire,
                View = view,
                Kinds = new List<ItemDrop> { fire.m_fuelItem },
                Room = delegate { return FireRoom(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), fire.m_maxFuel); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddFuel"); }
            };
        }

        // Every slot not holding food is room for one more
        internal static Feed CookingFood(CookingStation station)
        {
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.CookingView, station);
            // Items the station lists as incompatible are matched by shared name and removed from
            // Kinds before the station's own allow check.
            HashSet<string> incompatible = new HashSet<string>(station.m_incompatibleItems.Where(each => each != null && each.m_item != null).Select(each => each.m_item.m_itemData.m_shared.m_name));
            return new Feed
            {
                Station = station,
                View = view,
                Kinds = station.m_conversion.Where(conversion => conversion != null && conversion.m_from != null).Select(conversion => conversion.m_from).Where(from => !incompatible.Contains(from.m_itemData.m_shared.m_name)).Where(from => GameHooks.Call<bool>(GameHooks.CookingAllows, station, from.gameObject.name)).ToList(),
                Room = delegate { return FreeSlots(station, view); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddItem", kind.gameObject.name, cheated); }
            };
        }

        // And the cooking station's own fuel
        internal static Feed CookingFuel(CookingStation station)
        {
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.CookingView, station);
            return new Feed
            {
                Station = station,
                View = view,
                Kinds = new List<ItemDrop> { station.m_fuelItem },
                Room = delegate { return FuelRoom(GameHooks.Call<float>(GameHooks.CookingFuel, station), station.m_maxFuel); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddFuel"); }
            };
        }

        // A fermenter takes one thing at a time, and only when it is empty
        internal static Feed Fermenter(Fermenter fermenter)
        {
            // Room is 1 only while the status reads Empty, so each press moves at most one item.
            // The item is sent as the stable hash of its prefab name.
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.FermenterView, fermenter);
            return new Feed
            {
                Station = fermenter,
                View = view,
                Kinds = fermenter.m_conversion.Where(conversion => conversion != null && conversion.m_from != null).Select(conversion => conversion.m_from).ToList(),
                Room = delegate { return FermenterEmpty(fermenter) ? 1 : 0; },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddItem", kind.gameObject.name.GetStableHashCode(), cheated); }
            };
        }

        // Any of the shield generator's fuel items
        internal static Feed Shield(ShieldGenerator shield)
        {
            // Every non-null fuel item counts as a kind, so the inventory pass can feed several
            // kinds until the room runs out.
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.ShieldView, shield);
            return new Feed
            {
                Station = shield,
                View = view,
                Kinds = shield.m_fuelItems.Where(fuel => fuel != null).ToList(),
                Room = delegate { return FuelRoom(GameHooks.Call<float>(GameHooks.ShieldFuel, shield), shield.m_maxFuel); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddFuel"); }
            };
        }

        // Rounds of different ammo do not mix, so a partly loaded ballista only takes what it already
        // carries.
        internal static Feed Ballista(Turret turret)
        {
            ZNetView view = GameHooks.Read<ZNetView>(GameHooks.TurretView, turret);
            // The loaded ammo type is read once, when the Feed is built. An empty ballista accepts
            // any allowed ammo, but OneKind then fixes the kind to the first one found.
            string loaded = turret.GetAmmo() > 0 ? turret.GetAmmoType() : null;
            return new Feed
            {
                Station = turret,
                View = view,
                Kinds = turret.m_allowedAmmo.Where(each => each.m_ammo != null).Select(each => each.m_ammo).Where(ammo => GameHooks.Call<bool>(GameHooks.TurretAllows, turret, ammo.gameObject.name)).Where(ammo => loaded == null || ammo.gameObject.name == loaded).ToList(),
                Room = delegate { return turret.m_maxAmmo - turret.GetAmmo(); },
                AddOne = delegate(ItemDrop kind, bool cheated) { view.InvokeRPC("RPC_AddAmmo", kind.gameObject.name); },
                OneKind = true
            };
        }

        internal static bool Carries(Humanoid user, IEnumerable<ItemDrop> kinds)
        {
            // True when the inventory holds any non-null kind, matched by shared name.
            return kinds.Any(kind => kind != null && user.GetInventory().HaveItem(kind.m_itemData.m_shared.m_name, true));
        }

        private static int FuelRoom(float fuel, int maxFuel)
        {
            // Gives zero when less than one whole unit fits, otherwise the floor of the gap. For
            // example, with max 10, fuel 7.4 gives 2, and fuel 9.2 is above 9 so it gives 0.
            return fuel > maxFuel - 1 ? 0 : Mathf.FloorToInt(maxFuel - fuel);
        }

        // Counted one fuel at a time up to the fire's maximum
        private static int FireRoom(float fuel, float maxFuel)
        {
            // Counts steps of one until the rounded-up level reaches the maximum, with negative
            // fuel treated as 0 and at most 1000 steps. For example, fuel 7.4 and max 10 step to
            // 8.4 and 9.4, then ceil(9.4) = 10 stops the loop with room 2.
            int room = 0;
            float at = Mathf.Max(0f, fuel);
            while (Mathf.CeilToInt(at) < maxFuel && room < 1000)
            {
                at = Mathf.Min(at + 1f, maxFuel);
                room++;
            }
            return room;
        }

        private static int FreeSlots(CookingStation station, ZNetView view)
        {
            int free = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                // A slot is free when its ZDO string "slot" plus index is empty, so room is simply
                // the count of empty slots.
                if (view.GetZDO().GetString("slot" + i, "") == string.Empty) free++;
            }
            return free;
        }

        // The fermenter's status, read by its name
        internal static bool FermenterEmpty(Fermenter fermenter)
        {
            // The status is read through reflection and compared by its string form. A null result
            // counts as not empty.
            return GameHooks.FermenterStatus.Invoke(fermenter, null)?.ToString() == "Empty";
        }

        internal static void Reset()
        {
            // Forgets any outstanding request, so the next press is no longer held back by it.
            pending = null;
            pendingFor = null;
        }
    }

    // Ore for a smelter
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    internal static class FillSmelter
    {
        /// <summary>
        /// Low priority; when an earlier prefix has already skipped the original, this one steps
        /// aside. Only an empty-handed use (null item) by the local player is taken over.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            if (item != null || !Stations.On || !GameHooks.Smelters || user != Player.m_localPlayer) return true;

            // Stays false when the guarded body returns early or Press refuses, so the game's
            // method then runs. When true, __result is set and the original is skipped.
            bool handled = false;
            Module.Guard("filling a smelter from chests", delegate
            {
                bool fill = Stations.Filling;
                // Without the fill key, what the player carries is left to the game
                if (!fill && Stations.Carries(user, __instance.m_conversion.Where(each => each != null && each.m_from != null).Select(each => each.m_from))) return;
                handled = Stations.Press(Stations.Smelter(__instance), user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // The smelter's fuel
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    internal static class FuelSmelter
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            // A smelter without a fuel item is left to the game.
            if (item != null || !Stations.On || !GameHooks.Smelters || user != Player.m_localPlayer || __instance.m_fuelItem == null) return true;

            bool handled = false;
            Module.Guard("fueling a smelter from chests", delegate
            {
                bool fill = Stations.Filling;
                if (!fill && Stations.Carries(user, new[] { __instance.m_fuelItem })) return;
                handled = Stations.Press(Stations.SmelterFuel(__instance), user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // Fuel for a fire
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    internal static class FuelFire
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            // Hold interactions and other players are left to the game, as are fires that cannot
            // be refilled, burn forever or have no fuel item.
            if (hold || !Stations.On || !GameHooks.Fireplaces || user != Player.m_localPlayer) return true;
            if (!__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_fuelItem == null) return true;

            bool handled = false;
            Module.Guard("fueling a fire from chests", delegate
            {
                ZNetView view = GameHooks.Read<ZNetView>(GameHooks.FireplaceView, __instance);
                if (view == null || !view.IsValid()) return;
                // A burning fire that can be turned off is left to the game's toggle
                if (__instance.m_canTurnOff && !alt && view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f) return;

                bool fill = Stations.Filling;
                if (!fill && Stations.Carries(user, new[] { __instance.m_fuelItem })) return;
                // Ownership is claimed when the view has none, before Press sends any RPC or reads
                // the ZDO fuel.
                if (!view.HasOwner()) view.ClaimOwnership();
                handled = Stations.Press(Stations.Fire(__instance), user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // Food for a cooking station, when nothing is done and its fire is lit if it needs one
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
    internal static class FillCookingStation
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(CookingStation __instance, Humanoid user, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            if (!Stations.On || !GameHooks.CookingStations || user != Player.m_localPlayer) return true;

            bool handled = false;
            Module.Guard("filling a cooking station from chests", delegate
            {
                // A station holding a finished item, or one that needs a fire that is not lit, is
                // left to the game.
                if (GameHooks.Call<bool>(GameHooks.CookingHasDoneItem, __instance)) return;
                if (__instance.m_requireFire && !GameHooks.Call<bool>(GameHooks.CookingFireLit, __instance)) return;

                bool fill = Stations.Filling;
                if (!fill && Stations.Carries(user, __instance.m_conversion.Where(each => each != null && each.m_from != null).Select(each => each.m_from))) return;

                // The view must be valid, because FreeSlots reads each slot from its ZDO.
                ZNetView view = GameHooks.Read<ZNetView>(GameHooks.CookingView, __instance);
                if (view == null || !view.IsValid()) return;
                if (!view.HasOwner()) view.ClaimOwnership();
                handled = Stations.Press(Stations.CookingFood(__instance), user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // The cooking station's fuel
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
    internal static class FuelCookingStation
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            // An oven without a fuel item, or a press with an item in hand, goes to the game.
            if (item != null || !Stations.On || !GameHooks.CookingStations || user != Player.m_localPlayer || __instance.m_fuelItem == null) return true;

            bool handled = false;
            Module.Guard("fueling an oven from chests", delegate
            {
                bool fill = Stations.Filling;
                if (!fill && Stations.Carries(user, new[] { __instance.m_fuelItem })) return;
                handled = Stations.Press(Stations.CookingFuel(__instance), user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // Ingredients for a fermenter
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
    internal static class FillFermenter
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            if (hold || !Stations.On || !GameHooks.Fermenters || user != Player.m_localPlayer) return true;

            bool handled = false;
            Module.Guard("filling a fermenter from chests", delegate
            {
                // The cover is refreshed before it is read
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                // UpdateCover runs through reflection with 0 and true before the roof and exposed
                // fields are read.
                GameHooks.FermenterUpdateCover.Invoke(__instance, new object[] { 0f, true });

                // Only an empty fermenter under a roof and not exposed is filled
                if (!Stations.FermenterEmpty(__instance) || !GameHooks.Read<bool>(GameHooks.FermenterRoof, __instance) || GameHooks.Read<bool>(GameHooks.FermenterExposed, __instance)) return;

                IEnumerable<ItemDrop> kinds = __instance.m_conversion.Where(conversion => conversion != null && conversion.m_from != null).Select(conversion => conversion.m_from);
                // The fermenter never uses fill mode. Any carried ingredient, fill key or not,
                // leaves it to the game, and Press asks chests for one item only.
                if (Stations.Carries(user, kinds)) return;
                handled = Stations.Press(Stations.Fermenter(__instance), user, false);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // Fuel for the shield generator
    [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnAddFuel))]
    internal static class FuelShield
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(ShieldGenerator __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            if (item != null || !Stations.On || !GameHooks.ShieldGenerators || user != Player.m_localPlayer) return true;

            bool handled = false;
            Module.Guard("fueling a shield generator from chests", delegate
            {
                bool fill = Stations.Filling;
                // The fuel list is passed as it stands; Carries skips null entries.
                if (!fill && Stations.Carries(user, __instance.m_fuelItems)) return;
                handled = Stations.Press(Stations.Shield(__instance), user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }

    // Ammo for the ballista; `Turret.UseItem` with a null item is the reload.
    [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem))]
    internal static class LoadBallista
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Turret __instance, Humanoid user, ItemDrop.ItemData item, bool __runOriginal, ref bool __result)
        {
            if (!__runOriginal) return true;
            if (item != null || !Stations.On || !GameHooks.Turrets || user != Player.m_localPlayer) return true;

            bool handled = false;
            Module.Guard("loading a ballista from chests", delegate
            {
                // The Feed is built first, so the carried check uses the same filtered kinds. On a
                // loaded ballista, those are only the loaded ammo.
                Stations.Feed feed = Stations.Ballista(__instance);
                bool fill = Stations.Filling;
                if (!fill && Stations.Carries(user, feed.Kinds)) return;
                handled = Stations.Press(feed, user, fill);
            });
            if (handled) __result = true;
            return !handled;
        }
    }
}
