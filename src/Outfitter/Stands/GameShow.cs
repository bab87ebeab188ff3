/*
 * Lets an armor stand's visual equipment show items from a cached loadout wherever the stand's own
 * slot is empty. Begin finds or builds a Drawn record for the figure. It rebuilds that record's
 * per-slot hash, variant and quality arrays whenever StandShow.Cached returns a different
 * dictionary, then publishes the record in the static drawing field. Body, Styled and Back fill
 * only zero hashes from that record, and End clears it. Supports and Resupport keep the stand's
 * support objects in line with the names of the shown items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Outfitter.Stands
{
    internal static class GameShow
    {
        /// <summary>
        /// Cached state for one VisEquipment figure: its stand (null when the figure was judged not
        /// to be an armor stand), the counted stand wrapper, and slot arrays built from the last
        /// shown dictionary.
        /// </summary>
        private sealed class Drawn
        {
            internal ArmorStand Stand;
            internal GameStand Counted;
            internal bool Any;
            /// <summary>
            /// The dictionary last passed to Fill; Begin compares it by reference, so an unchanged
            /// cached dictionary costs no rebuild.
            /// </summary>
            internal Dictionary<int, Loadouts.LoadoutItem> Source;
            /// <summary>
            /// Indexed by VisSlot value, 0 to SlotCount - 1; a zero hash means nothing is shown in
            /// that slot.
            /// </summary>
            internal readonly int[] Hash = new int[SlotCount];
            internal readonly int[] Variant = new int[SlotCount];
            internal readonly int[] Quality = new int[SlotCount];
            /// <summary>
            /// Shared item names of every item placed in the arrays, which Supports uses to pick
            /// the support objects to turn on.
            /// </summary>
            internal readonly List<string> Names = new List<string>();
        }

        private const int SlotCount = 11;

        /// <summary>
        /// Holds one record per figure ever seen, rejected figures included, so the
        /// GetComponentInParent lookup runs only once per figure.
        /// </summary>
        private static readonly Dictionary<VisEquipment, Drawn> Known = new Dictionary<VisEquipment, Drawn>();

        /// <summary>
        /// The record for the figure being drawn between Begin and End; while it is null the slot
        /// hooks leave their values untouched.
        /// </summary>
        private static Drawn drawing;
        private static System.Reflection.MethodInfo updateSupports;

        /// <summary>
        /// Clears drawing first, so any early return or exception leaves the hooks inactive; it is
        /// set again only when the stand has at least one shown item.
        /// </summary>
        internal static void Begin(VisEquipment figure)
        {
            drawing = null;
            if (figure == null || !figure.m_isArmorStand || Stands.ShowLost)
            {
                return;
            }

            try
            {
                Drawn drawn;
                if (!Known.TryGetValue(figure, out drawn))
                {
                    // Prune removes only figures whose Unity objects are destroyed, so the
                    // dictionary can still grow past 256 while all of them are alive.
                    if (Known.Count > 256)
                    {
                        Prune();
                    }

                    ArmorStand stand = figure.GetComponentInParent<ArmorStand>();
                    // The figure counts only if it is the stand's own VisEquipment and the stand's
                    // prefab name matches GameStand.Prefab; otherwise a null Stand is cached and
                    // later calls return at once.
                    bool sure = stand != null && stand.m_visEquipment == figure
                                              && Utils.GetPrefabName(stand.gameObject) == GameStand.Prefab;
                    Known[figure] = drawn = new Drawn { Stand = sure ? stand : null };
                }

                if (drawn.Stand == null)
                {
                    return;
                }

                // Rebuilt when the wrapper is missing or its net view is no longer valid;
                // GameStand.Of can still return null, for example for a stand with no slots.
                if (drawn.Counted is null || !drawn.Counted.Valid)
                {
                    drawn.Counted = GameStand.Of(drawn.Stand);
                }

                if (drawn.Counted is null)
                {
                    // With no usable wrapper, items drawn earlier are cleared so stale gear stops
                    // showing; Fill with null also refreshes supports if the names changed.
                    if (drawn.Any)
                    {
                        Fill(drawn, null);
                    }

                    return;
                }

                bool said;
                Dictionary<int, Loadouts.LoadoutItem> shown = StandShow.Cached(drawn.Counted, drawn.Counted.Revision,
                                                                               out said);
                // A new dictionary object triggers Fill even when its contents equal the old one.
                if (!ReferenceEquals(shown, drawn.Source))
                {
                    Fill(drawn, shown);
                    drawn.Source = shown;
                }

                // Stands.ShowLost is read again here; drawing is published only when something is
                // shown.
                drawing = drawn.Any && !Stands.ShowLost ? drawn : null;
            }
            catch (Exception bad)
            {
                drawing = null;
                Stands.ShowFailed(bad);
            }
        }

        /// <summary>
        /// Unity's overloaded == makes a destroyed key compare equal to null. Keys are gathered
        /// first because a Dictionary can't be changed while it is being enumerated.
        /// </summary>
        private static void Prune()
        {
            List<VisEquipment> dead = new List<VisEquipment>();
            foreach (KeyValuePair<VisEquipment, Drawn> have in Known)
            {
                if (have.Key == null)
                {
                    dead.Add(have.Key);
                }
            }

            foreach (VisEquipment figure in dead)
            {
                Known.Remove(figure);
            }
        }

        /// <summary>
        /// Closes the span opened by Begin, so hook calls for other figures see no record.
        /// </summary>
        internal static void End()
        {
            drawing = null;
        }

        /// <summary>
        /// A non-zero incoming hash means the stand really holds an item there, and it is kept;
        /// only an empty slot takes the shown item.
        /// </summary>
        internal static void Body(VisSlot slot, ref int hash)
        {
            Drawn drawn = drawing;
            if (drawn is not null && hash == 0 && drawn.Hash[(int)slot] != 0)
            {
                hash = drawn.Hash[(int)slot];
            }
        }

        /// <summary>
        /// Same rule as Body: hash, variant and quality are replaced together, and only when the
        /// incoming hash is zero and a shown item exists for the slot.
        /// </summary>
        internal static void Styled(VisSlot slot, ref int hash, ref int variant, ref int quality)
        {
            Drawn drawn = drawing;
            int index = (int)slot;
            if (drawn is not null && hash == 0 && drawn.Hash[index] != 0)
            {
                hash = drawn.Hash[index];
                variant = drawn.Variant[index];
                quality = drawn.Quality[index];
            }
        }

        /// <summary>
        /// Each back slot is filled only when empty. The right side has no variant parameter, so
        /// only its hash and quality are set.
        /// </summary>
        internal static void Back(ref int left, ref int right, ref int leftVariant, ref int leftQuality,
                                   ref int rightQuality)
        {
            Drawn drawn = drawing;
            if (drawn is null)
            {
                return;
            }

            if (left == 0 && drawn.Hash[(int)VisSlot.BackLeft] != 0)
            {
                left = drawn.Hash[(int)VisSlot.BackLeft];
                leftVariant = drawn.Variant[(int)VisSlot.BackLeft];
                leftQuality = drawn.Quality[(int)VisSlot.BackLeft];
            }

            if (right == 0 && drawn.Hash[(int)VisSlot.BackRight] != 0)
            {
                right = drawn.Hash[(int)VisSlot.BackRight];
                rightQuality = drawn.Quality[(int)VisSlot.BackRight];
            }
        }

        /// <summary>
        /// Turns on the objects of each support whose item list holds a shown item, matched by
        /// shared name. It only activates objects, never deactivates them, and returns early when
        /// the figure has no record or nothing is shown.
        /// </summary>
        internal static void Supports(ArmorStand stand)
        {
            if (stand == null || Stands.ShowLost || stand.m_visEquipment == null
                || !Known.TryGetValue(stand.m_visEquipment, out Drawn drawn) || !drawn.Any || stand.m_supports is null)
            {
                return;
            }

            try
            {
                foreach (ArmorStand.ArmorStandSupport support in stand.m_supports)
                {
                    bool powers = false;
                    foreach (ItemDrop item in support.m_items)
                    {
                        // A single matching item is enough to power the support.
                        powers |= item != null && drawn.Names.Contains(item.m_itemData.m_shared.m_name);
                    }

                    if (powers)
                    {
                        foreach (GameObject extra in support.m_supports)
                        {
                            if (extra != null)
                            {
                                extra.SetActive(true);
                            }
                        }
                    }
                }
            }
            catch (Exception bad)
            {
                Stands.ShowFailed(bad);
            }
        }

        /// <summary>
        /// Keys of the shown dictionary are the stand's slot indexes. Each key's stand slot gives
        /// the VisSlot, the prefab name's stable hash gives the hash, and the prefab's own item
        /// data gives the quality. A null dictionary or a missing ObjectDB leaves every array
        /// zeroed and Any false.
        /// </summary>
        private static void Fill(Drawn drawn, Dictionary<int, Loadouts.LoadoutItem> shown)
        {
            List<string> names = new List<string>();
            Array.Clear(drawn.Hash, 0, SlotCount);
            Array.Clear(drawn.Variant, 0, SlotCount);
            Array.Clear(drawn.Quality, 0, SlotCount);
            drawn.Any = false;
            if (shown is not null && ObjectDB.instance != null)
            {
                foreach (KeyValuePair<int, Loadouts.LoadoutItem> token in shown)
                {
                    // Keys outside the stand's slot list are skipped; key 5 on a stand with 4
                    // slots is ignored.
                    if (token.Key < 0 || token.Key >= drawn.Stand.m_slots.Count)
                    {
                        continue;
                    }

                    int slot = (int)drawn.Stand.m_slots[token.Key].m_slot;
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(token.Value.Prefab);
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // When two stand slots map to the same VisSlot, the first one enumerated keeps
                    // it, because the hash is already non-zero for the later ones. Unknown prefabs
                    // are skipped.
                    if (slot < 0 || slot >= SlotCount || drawn.Hash[slot] != 0 || item == null)
                    {
                        continue;
                    }

                    drawn.Hash[slot] = prefab.name.GetStableHashCode();
                    drawn.Variant[slot] = token.Value.Variant;
                    drawn.Quality[slot] = item.m_itemData.m_quality;
                    names.Add(item.m_itemData.m_shared.m_name);
                    drawn.Any = true;
                }
            }

            // Compares the new and old names regardless of order; the game's support update runs
            // only when they differ.
            bool same = names.Count == drawn.Names.Count && names.TrueForAll(drawn.Names.Contains);
            drawn.Names.Clear();
            drawn.Names.AddRange(names);
            if (!same)
            {
                Resupport(drawn.Stand);
            }
        }

        private static void Resupport(ArmorStand stand)
        {
            if (stand == null)
            {
                return;
            }

            // The game's UpdateSupports method is found by name through AccessTools and cached; if
            // it isn't found, the Invoke is skipped.
            updateSupports ??= AccessTools.Method(typeof(ArmorStand), "UpdateSupports");
            updateSupports?.Invoke(stand, null);
        }

        /// <summary>
        /// Drops every cached record and the current drawing. Stands that were showing items then
        /// have the game's UpdateSupports run again. A failure on one stand is ignored so the
        /// remaining stands are still updated.
        /// </summary>
        internal static void Forget()
        {
            drawing = null;
            List<ArmorStand> repair = new List<ArmorStand>();
            foreach (Drawn drawn in Known.Values)
            {
                if (drawn.Any && drawn.Stand != null)
                {
                    repair.Add(drawn.Stand);
                }
            }

            Known.Clear();
            foreach (ArmorStand stand in repair)
            {
                try
                {
                    Resupport(stand);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
