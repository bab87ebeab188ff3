using System;
using BepInEx.Logging;
using UnityEngine;

namespace SousChef
{
    /// <summary>
    /// Takes items out of a station's slots and spawns them. A cooked item gets the cooking skill and
    /// the bonus roll when the player stands close to the station.
    /// </summary>
    internal static class Eject
    {
        /// <summary>
        /// Within this distance the spawned items land at the player's feet rather than in front of
        /// the station.
        /// </summary>
        internal const float Near = 20f;
        /// <summary>
        /// Within this distance the skill gain, stats and bonus roll apply; further away only the
        /// plain item comes out.
        /// </summary>
        internal const float SkillNear = 5f;

        /// <summary>
        /// Set once, so a station holding an unknown item logs one warning and not one on every
        /// pass.
        /// </summary>
        private static bool warnedNoPrefab;

        internal static void Slots(Station station, ZDO zdo, System.Collections.Generic.List<Planned> planned)
        {
            foreach (var one in planned)
                One(station, zdo, one);
        }

        internal static void One(Station station, ZDO zdo, Planned planned)
        {
            var cs = station.Cs;

            // The slot is read fresh: it must still hold what was planned.
            var now = Record.Item(zdo, planned.Slot);
            // A slot changed or emptied since the plan was made is left alone, so nothing is
            // spawned twice or for the wrong item.
            if (string.IsNullOrEmpty(now) || now != planned.Expect)
                return;

            // Spawning and skill gain need a profile, and a station that records its crafter needs
            // the local player.
            if (Game.instance == null || Game.instance.GetPlayerProfile() == null
                || (cs.m_recordCrafter && Player.m_localPlayer == null))
                return;

            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(planned.Spawn) == null)
            {
                if (!warnedNoPrefab)
                {
                    warnedNoPrefab = true;
                    Module.Log?.LogWarning("A cooking station holds " + planned.Spawn
                        + ", which the game doesn't know as an item: it stays in.");
                }
                return;
            }

            // Read before the slot is cleared, since clearing it resets the flag.
            bool cheat = Record.Cheated(zdo, planned.Slot);

            // A cooked item taken out counts as cooked by hand: skill, stats and the bonus roll.
            int count = 1 + (planned.Cooked && Settings.SkillAndBonus.Value ? AsByHand(cs) : 0);

            // Where the items go is worked out once, so the base item and its bonus copies land
            // together.
            var toward = Toward(cs);
            // A slot past the station's own array would index out of range in the spawn, so slot
            // 0's point stands in for it.
            int key = planned.Slot < cs.m_slots.Length ? planned.Slot : 0;
            for (int i = 0; i < count; i++)
                GameHooks.Spawn(cs, planned.Spawn, key, toward, cheat);

            // Cleared after spawning: if the spawn throws, the item stays in its slot rather than
            // vanishing.
            GameHooks.ClearSlot(cs, planned.Slot);
            Undraw(station, planned.Slot);
        }

        /// <summary>
        /// Empties slots from count up to the scan limit; a negative count starts at 0. They come
        /// out as they are, without skill or bonus.
        /// </summary>
        internal static void Beyond(Station station, ZDO zdo, int count)
        {
            int scanned = Scan(station);
            for (int j = Math.Max(0, count); j < scanned; j++)
            {
                string item = Record.Item(zdo, j);
                if (!string.IsNullOrEmpty(item))
                    One(station, zdo, new Planned(j, item, item, false));
            }
        }

        /// <summary>
        /// At least 20 slots are scanned and at most 64, the number of record keys. For example Own
        /// 4 gives 20, Own 80 gives 64.
        /// </summary>
        internal static int Scan(Station station) => Math.Min(Record.Keys, Math.Max(SlotCount.Most, station.Own));

        /// <summary>Clears the slot's visual: by RPC for the station's own slots, directly for the others.</summary>
        internal static void Undraw(Station station, int slot)
        {
            // Slots below Own are drawn on every client by RPC; the rest only exist locally and
            // are drawn here.
            if (slot < station.Own)
                station.View.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, string.Empty);
            else if (slot < station.Cs.m_slots.Length)
                GameHooks.Draw(station.Cs, slot, string.Empty);
        }

        /// <summary>
        /// Drops one item just above the station at a random spot and heading; an unknown item
        /// drops nothing.
        /// </summary>
        internal static void Drop(CookingStation cs, ZDO zdo, string item, bool cheated)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab == null)
                return;

            var position = cs.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f;
            var instance = UnityEngine.Object.Instantiate(prefab, position,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));

            // The item is marked cheated if its slot or the station was, unless cheat checks are
            // bypassed.
            ItemDrop.OnCreateNew(instance,
                (cheated || zdo.GetBool(ZDOVars.s_cheated, false)) && !PlayerProfile.s_bypassCheatChecks);
        }

        /// <summary>At the player's feet when near; otherwise two metres in front of the station.</summary>
        private static Vector3 Toward(CookingStation cs)
        {
            var player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(player.transform.position, cs.transform.position) <= Near)
                return player.transform.position;

            return cs.transform.position + cs.transform.forward * 2f;
        }

        /// <summary>The hand-cooking extras when the player is close: skill, cook stat and the bonus
        /// roll. Returns the number of bonus items.</summary>
        private static int AsByHand(CookingStation cs)
        {
            var player = Player.m_localPlayer;
            // The player must be within SkillNear, so a player out of reach gains nothing.
            if (player == null || Vector3.Distance(player.transform.position, cs.transform.position) > SkillNear)
                return 0;

            if (cs.m_skill != Skills.SkillType.None)
                player.RaiseSkill(cs.m_skill, 0.6f);

            int bonus = 0;
            var gui = InventoryGui.instance;
            if (cs.m_canGiveBonusYield && gui != null
                && UnityEngine.Random.value < player.GetSkillFactor(cs.m_skill) * gui.m_craftBonusChance)
            {
                bonus = gui.m_craftBonusAmount;
                DamageText.instance?.ShowText(DamageText.TextType.Bonus,
                    cs.transform.position + Vector3.up, "+" + bonus, true);
                gui.m_craftBonusEffect?.Create(cs.transform.position, Quaternion.identity);
                Game.instance?.IncrementPlayerStat(cs.m_bonusStat, 1f);
            }

            // The cook stat counts every near take-out, whether or not the bonus fired.
            Game.instance?.IncrementPlayerStat(cs.m_cookStat, 1f);
            return bonus;
        }
    }
}
