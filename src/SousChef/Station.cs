/*
 * Gives cooking stations more or fewer slots by cloning their own slots, then moving every slot
 * and its done and burnt effects to the places SlotLayout works out. Each Station copies the
 * game's slot, effect and sound arrays once, when it is made, so every later Apply rebuilds from
 * those shipped arrays plus the extras it created itself. Stations keeps one Station per
 * CookingStation component, made on the first Get and dropped by Prune once Unity has destroyed
 * the component. Follow has the owner decide a count, then applies each station's target count and
 * its smoke. TurnOff gives out food past the own slots, calls Counts.Unstamp, restores the own
 * count and the smoke, and guards each of these steps on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SousChef
{
    // One cooking station. Extra slots are built from the station's own ones, so they carry
    // the same effect, sound and done and burnt effects as the slots the game shipped with.
    internal sealed class Station
    {
        internal readonly CookingStation Cs;
        internal readonly ZNetView View;
        internal readonly StationKind Kind;
        /// <summary>
        /// The number of slots the station shipped with, fixed at construction; every clamp, and
        /// every split between own and extra slots, is measured against it.
        /// </summary>
        internal readonly int Own;

        /// <summary>
        /// Copies of the game's arrays taken before any Apply replaces them on the component; Apply
        /// and Place read the first Own slots from these.
        /// </summary>
        private readonly Transform[] ownSlots;
        private readonly ParticleSystem[] ownEffects;
        /// <summary>
        /// Held as an untyped Array because the sound component type is only known at runtime,
        /// through GameHooks.SoundType.
        /// </summary>
        private readonly Array ownSounds;
        private readonly ParticleSystem[] ownDone;
        private readonly ParticleSystem[] ownBurnt;
        private readonly bool resizable;
        /// <summary>
        /// The transform that slot positions are measured in: the slots' shared parent, or the
        /// station itself when they don't share one.
        /// </summary>
        private readonly Transform space;
        /// <summary>
        /// The own slots' positions in space's local coordinates, which are the input to
        /// SlotLayout.Positions.
        /// </summary>
        private readonly V3[] ownAt;
        /// <summary>
        /// Each own effect's local offset from its slot, or null when the effects don't pair one
        /// for one with the slots; Place adds the offset to every slot that was copied from that
        /// own slot.
        /// </summary>
        private readonly Vector3[] doneOffset;
        private readonly Vector3[] burntOffset;

        internal readonly List<SmokeSpawner> Muted = new List<SmokeSpawner>();
        /// <summary>
        /// Slots made beyond Own, kept in index order, so extras[k] is slot Own + k.
        /// </summary>
        private readonly List<Extra> extras = new List<Extra>();

        internal Station(CookingStation cs, ZNetView view)
        {
            Cs = cs;
            View = view;
            Kind = Kinds.Of(Utils.GetPrefabName(cs.gameObject));
            // The clone keeps this snapshot apart from the component's array, which Apply later
            // swaps out.
            ownSlots = cs.m_slots != null ? (Transform[])cs.m_slots.Clone() : new Transform[0];
            Own = ownSlots.Length;
            ParticleSystem[] e = GameHooks.EffectsOf(cs);
            ownEffects = e != null ? (ParticleSystem[])e.Clone() : new ParticleSystem[0];
            Array s = GameHooks.SoundsOf(cs);
            // An empty array of the runtime sound type keeps the length checks below working when
            // the station has no sounds.
            ownSounds = s != null ? (Array)s.Clone() : Array.CreateInstance(GameHooks.SoundType, 0);
            ownDone = cs.m_donePS != null ? (ParticleSystem[])cs.m_donePS.Clone() : new ParticleSystem[0];
            ownBurnt = cs.m_burntPS != null ? (ParticleSystem[])cs.m_burntPS.Clone() : new ParticleSystem[0];
            // The component starts with its own arrays, so nothing is rebuilt until a different
            // count is asked for.
            Applied = Own;
            // Only a station whose effects, sounds and done and burnt effects all line up
            // with its own slots can be given more.
            resizable = Own > 0 && ownEffects.Length == Own
                && ownSounds.Length == Own
                && (ownDone.Length == 0 || ownDone.Length == Own)
                && (ownBurnt.Length == 0 || ownBurnt.Length == Own);
            // A null own slot, effect or sound stops the station from being resized, since Make
            // clones the own slots.
            for (int i = 0; i < Own && resizable; ++i)
            {
                resizable = ownSlots[i] != null && ownEffects[i] != null && ownSounds.GetValue(i) != null;
            }
            space = CommonParent(ownSlots) ?? cs.transform;
            ownAt = new V3[Own];
            for (int i = 0; i < Own; ++i)
            {
                // A null slot is placed at the origin; a station with a null slot can't be resized
                // anyway.
                ownAt[i] = ownSlots[i] != null ? ToV3(space.InverseTransformPoint(ownSlots[i].position)) : new V3();
            }
            doneOffset = Offsets(ownDone);
            burntOffset = Offsets(ownBurnt);
        }

        /// <summary>
        /// The slot count now written into the component's arrays; Apply compares the requested
        /// count against it and skips the rebuild when they match.
        /// </summary>
        internal int Applied { get; private set; }

        /// <summary>
        /// Null when the view is missing or no longer valid, so callers check it before reading
        /// network data.
        /// </summary>
        internal ZDO Zdo
        {
            get
            {
                return View != null && View.IsValid() ? View.GetZDO() : null;
            }
        }

        /// <summary>
        /// The creator id stored on the station's ZDO, or 0 when the ZDO has none or there is no
        /// ZDO.
        /// </summary>
        internal long Builder
        {
            get
            {
                ZDO z = Zdo;
                return z != null ? z.GetLong(ZDOVars.s_creator, 0L) : 0L;
            }
        }

        // Rebuilds the station's slots from its own ones, in place.
        internal void Apply(int count)
        {
            // Applied starts at Own, so for these stations Apply always returns at the check
            // below.
            if (!resizable)
            {
                count = Own;
            }
            // The count runs from 1 (0 for a station with no own slots) to 20, or to the station's
            // own count if that is larger. A station with 4 slots asked for 30 gets 20; one with
            // 24 gets at most 24.
            count = Mathf.Clamp(count, Mathf.Min(1, Own), Mathf.Max(20, Own));
            if (count == Applied)
            {
                return;
            }
            // Slots beyond the new count are drawn empty before they go.
            int shown = Cs.m_slots.Length;
            // shown is the length still on the component, so shrinking from 8 slots to 5 clears
            // indices 5 to 7 while the component still has them.
            for (int i = count; i < shown; ++i)
            {
                GameHooks.Draw(Cs, i, string.Empty);
            }
            // Extras are removed from the end, so the ones that stay keep their Own + k indices; a
            // count at or below Own removes every extra.
            while (extras.Count > Math.Max(0, count - Own))
            {
                extras[extras.Count - 1].Remove();
                extras.RemoveAt(extras.Count - 1);
            }
            // Make is given the index the new extra will fill, and that index decides which own
            // slot it copies.
            while (extras.Count < count - Own)
            {
                extras.Add(Make(Own + extras.Count));
            }
            Transform[] slots = new Transform[count];
            ParticleSystem[] effects = new ParticleSystem[count];
            Array sounds = Array.CreateInstance(GameHooks.SoundType, count);
            // Without done effects, the empty own array is reused, so the component keeps an empty
            // array rather than one full of nulls.
            ParticleSystem[] done = ownDone.Length == 0 ? ownDone : new ParticleSystem[count];
            ParticleSystem[] burnt = ownBurnt.Length == 0 ? ownBurnt : new ParticleSystem[count];
            for (int i = 0; i < count; ++i)
            {
                if (i < Own)
                {
                    slots[i] = ownSlots[i];
                    effects[i] = ownEffects[i];
                    sounds.SetValue(ownSounds.GetValue(i), i);
                    if (done.Length != 0)
                    {
                        done[i] = ownDone[i];
                    }
                    if (burnt.Length != 0)
                    {
                        burnt[i] = ownBurnt[i];
                    }
                }
                else
                {
                    Extra x = extras[i - Own];
                    slots[i] = x.Slot;
                    effects[i] = x.Effect;
                    sounds.SetValue(x.Sound, i);
                    if (done.Length != 0)
                    {
                        done[i] = x.Done;
                    }
                    if (burnt.Length != 0)
                    {
                        burnt[i] = x.Burnt;
                    }
                }
            }
            // Place runs before the arrays are swapped and moves the own slots as well, since a
            // line layout spreads them out.
            Place(count);
            Cs.m_slots = slots;
            // Effects and sounds are written through reflected fields that GameHooks holds.
            GameHooks.SlotEffects.SetValue(Cs, effects);
            GameHooks.SlotSounds.SetValue(Cs, sounds);
            Cs.m_donePS = done;
            Cs.m_burntPS = burnt;
            Applied = count;
            // New slots are drawn empty after the swap. With 4 own slots, going from 4 to 7 draws
            // indices 4 to 6; after shrinking to 2 and growing to 6, it draws 4 and 5, because 2
            // and 3 were cleared during the shrink.
            for (int i = Math.Max(shown, Own); i < count; ++i)
            {
                GameHooks.Draw(Cs, i, string.Empty);
            }
        }

        /// <summary>
        /// Indices below count take SlotLayout's places. Own slots at or past count go back to
        /// their shipped places, which happens when shrinking below Own. Extras always lie below
        /// count.
        /// </summary>
        private void Place(int count)
        {
            V3[] at = SlotLayout.Positions(ownAt, count);
            for (int i = 0; i < Math.Max(count, Own); ++i)
            {
                // With 3 own slots, slot 5 copies own slot (5 - 3) % 3 = 2, the same slot Make
                // cloned it from.
                int copiedFrom = i < Own ? i : (i - Own) % Own;
                V3 wanted = i < count ? at[i] : ownAt[i];
                Transform slot = i < Own ? ownSlots[i] : extras[i - Own].Slot;
                ParticleSystem done = i < Own ? (ownDone.Length != 0 ? ownDone[i] : null) : extras[i - Own].Done;
                ParticleSystem burnt = i < Own ? (ownBurnt.Length != 0 ? ownBurnt[i] : null) : extras[i - Own].Burnt;
                Vector3 local = new Vector3(wanted.X, wanted.Y, wanted.Z);
                if (slot != null)
                {
                    slot.position = space.TransformPoint(local);
                }
                // The offsets are null when the effects don't pair with the slots; the effects
                // then stay where they are.
                if (done != null && doneOffset != null)
                {
                    done.transform.position = space.TransformPoint(local + doneOffset[copiedFrom]);
                }
                if (burnt != null && burntOffset != null)
                {
                    burnt.transform.position = space.TransformPoint(local + burntOffset[copiedFrom]);
                }
            }
        }

        // A copy of one of the station's own slots with its children taken off, and copies
        // of that slot's done and burnt effects.
        private Extra Make(int index)
        {
            // This matches the own slot Place copies from, so each copy is made from the same own slot
            // whose offset it later takes.
            int copiedFrom = (index - Own) % Own;
            Extra x = new Extra();
            Transform source = ownSlots[copiedFrom];
            // The clone is made under the same parent as its source slot.
            GameObject c = UnityEngine.Object.Instantiate(source.gameObject, source.parent);
            c.name = "SousChef_slot" + index;
            // Children are detached first because Destroy only takes effect at the end of the
            // frame, and the clone should have no children in the meantime.
            for (int i = c.transform.childCount - 1; i >= 0; --i)
            {
                Transform child = c.transform.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            x.Slot = c.transform;
            // The copied slot's own particle system and sound component become the extra's effect
            // and sound.
            x.Effect = c.GetComponent<ParticleSystem>();
            x.Sound = c.GetComponent(GameHooks.SoundType);
            // A done copy is made only when the station has done effects; otherwise Done stays
            // null and Place skips it.
            if (ownDone.Length != 0 && ownDone[copiedFrom] != null)
            {
                GameObject d = UnityEngine.Object.Instantiate(ownDone[copiedFrom].gameObject, ownDone[copiedFrom].transform.parent);
                d.name = "SousChef_done" + index;
                x.Done = d.GetComponent<ParticleSystem>();
            }
            if (ownBurnt.Length != 0 && ownBurnt[copiedFrom] != null)
            {
                GameObject b = UnityEngine.Object.Instantiate(ownBurnt[copiedFrom].gameObject, ownBurnt[copiedFrom].transform.parent);
                b.name = "SousChef_burnt" + index;
                x.Burnt = b.GetComponent<ParticleSystem>();
            }
            return x;
        }

        /// <summary>
        /// Null unless there is exactly one effect per own slot; a null effect or slot leaves its
        /// offset at zero.
        /// </summary>
        private Vector3[] Offsets(ParticleSystem[] own)
        {
            if (own.Length != Own || Own == 0)
            {
                return null;
            }
            Vector3[] offsets = new Vector3[Own];
            for (int i = 0; i < Own; ++i)
            {
                if (own[i] != null && ownSlots[i] != null)
                {
                    offsets[i] = space.InverseTransformPoint(own[i].transform.position)
                        - space.InverseTransformPoint(ownSlots[i].position);
                }
            }
            return offsets;
        }

        /// <summary>
        /// The parent every slot shares, or null when any slot is null, when the parents differ, or
        /// when the array is empty.
        /// </summary>
        private static Transform CommonParent(Transform[] slots)
        {
            Transform p = null;
            foreach (Transform t in slots)
            {
                if (t == null)
                {
                    return null;
                }
                if (p == null)
                {
                    p = t.parent;
                }
                else if (t.parent != p)
                {
                    return null;
                }
            }
            return p;
        }

        private static V3 ToV3(Vector3 v)
        {
            return new V3(v.x, v.y, v.z);
        }

        /// <summary>
        /// One added slot and the objects made for it; Remove destroys each of them that was
        /// created.
        /// </summary>
        private sealed class Extra
        {
            internal Transform Slot;
            internal ParticleSystem Effect;
            internal Component Sound;
            internal ParticleSystem Done;
            internal ParticleSystem Burnt;

            internal void Remove()
            {
                if (Slot != null)
                {
                    UnityEngine.Object.Destroy(Slot.gameObject);
                }
                if (Done != null)
                {
                    UnityEngine.Object.Destroy(Done.gameObject);
                }
                if (Burnt != null)
                {
                    UnityEngine.Object.Destroy(Burnt.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Keyed by the component; a destroyed component compares equal to null through Unity's
    /// overloaded ==, which is how Prune finds stale entries.
    /// </summary>
    internal static class Stations
    {
        private static readonly Dictionary<CookingStation, Station> live
            = new Dictionary<CookingStation, Station>();
        private static readonly List<CookingStation> gone = new List<CookingStation>();

        /// <summary>
        /// A Station is made only once the view and its ZDO exist, so a station that isn't
        /// networked yet gets null and is tried again on the next call; a new Station gets its
        /// smoke at once while the module is on.
        /// </summary>
        internal static Station Get(CookingStation cs)
        {
            if (cs == null)
            {
                return null;
            }
            Station s;
            if (live.TryGetValue(cs, out s))
            {
                return s;
            }
            ZNetView view = GameHooks.ViewOf(cs);
            if (view == null || view.GetZDO() == null)
            {
                return null;
            }
            s = new Station(cs, view);
            live[cs] = s;
            if (Module.IsOn)
            {
                Smoke.Apply(s);
            }
            return s;
        }

        // Picks up every cooking station already in the scene.
        internal static void NoteAll()
        {
            foreach (CookingStation cs in UnityEngine.Object.FindObjectsByType<CookingStation>(
                FindObjectsSortMode.None))
            {
                Get(cs);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can loop over it even while Get adds stations.
        /// </summary>
        internal static List<Station> All()
        {
            Prune();
            return new List<Station>(live.Values);
        }

        internal static void Prune()
        {
            // Entries are removed after the scan, since changing a dictionary while enumerating
            // its keys throws.
            gone.Clear();
            foreach (CookingStation k in live.Keys)
            {
                if (k == null)
                {
                    gone.Add(k);
                }
            }
            foreach (CookingStation k in gone)
            {
                live.Remove(k);
            }
            gone.Clear();
        }

        // After every network read: the owner decides the count, every station is rebuilt
        // to its target, and its smoke applied.
        internal static void Follow()
        {
            foreach (Station s in All())
            {
                ZDO z = s.Zdo;
                if (z == null)
                {
                    continue;
                }
                // Only the owner calls Decide; every client then applies Counts.Target, told
                // whether it owns the station.
                bool mine = s.View.IsOwner();
                if (mine)
                {
                    Counts.Decide(s, z);
                }
                s.Apply(Counts.Target(s, z, mine));
                Smoke.Apply(s);
            }
        }

        // The module's off-switch: every station becomes what the game ships with again,
        // and whatever was beyond its own slots is given out.
        internal static void TurnOff()
        {
            foreach (Station s in All())
            {
                // Each step has its own try, so a failure while giving out food still lets the
                // slots and smoke be put back.
                try
                {
                    ZDO z = s.Zdo;
                    // Only the owner gives out the food and unstamps the count.
                    if (z != null && s.View.IsOwner())
                    {
                        Eject.Beyond(s, z, s.Own);
                        Counts.Unstamp(z);
                    }
                }
                catch (Exception ex)
                {
                    Module.Log?.LogWarning("A cooking station's food beyond its own slots couldn't be given out: " + ex.Message);
                }
                try
                {
                    s.Apply(s.Own);
                }
                catch (Exception ex)
                {
                    Module.Log?.LogWarning("A cooking station's slots couldn't be put back: " + ex.Message);
                }
                try
                {
                    Smoke.Restore(s);
                }
                catch (Exception ex)
                {
                    Module.Log?.LogWarning("A cooking station's smoke couldn't be given back: " + ex.Message);
                }
            }
        }
    }
}
