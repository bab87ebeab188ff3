/*
 * Mutes smoke on a cooking station according to its kind's settings. Apply disables the station's
 * own SmokeSpawner components, leaving those that belong to a Fireplace or Smelter, and records
 * each one in the station's Muted collection so Restore re-enables exactly those. It also switches
 * off per-slot cooked-food and burnt particle emission, and AfterSlotVisual repeats that for a
 * slot the game has just redrawn.
 */
using UnityEngine;

namespace SousChef
{
    /// <summary>Switches a station's own smoke off for as long as the settings say.</summary>
    internal static class Smoke
    {
        /// <summary>Mutes or unmutes this station's smoke to where it stands now.</summary>
        internal static void Apply(Station station)
        {
            KindSettings s = Settings.Of(station.Kind);
            // Restores when the module is off, the kind has no Chimney setting, or that setting is
            // on.
            if (!Module.IsOn || s.Chimney == null || s.Chimney.Value)
            {
                Restore(station);
            }
            else
            {
                // Spawners referenced by a fireplace or smelter are kept running.
                var keep = new System.Collections.Generic.HashSet<SmokeSpawner>();
                foreach (Fireplace f in station.Cs.GetComponentsInChildren<Fireplace>(true))
                    if (f != null && f.m_smokeSpawner != null) keep.Add(f.m_smokeSpawner);
                foreach (Smelter sm in station.Cs.GetComponentsInChildren<Smelter>(true))
                    if (sm != null && sm.m_smokeSpawner != null) keep.Add(sm.m_smokeSpawner);
                foreach (SmokeSpawner sp in station.Cs.GetComponentsInChildren<SmokeSpawner>(true))
                {
                    // Spawners that are already disabled are skipped, so repeated Apply calls do
                    // not add them to Muted twice, and Restore never enables one that something
                    // else turned off.
                    if (sp == null || !sp.enabled || keep.Contains(sp)) continue;
                    sp.enabled = false;
                    station.Muted.Add(sp);
                }
            }
            // Runs over every slot of the station.
            if (Module.IsOn && !s.FoodSmoke.Value)
                for (int slot = 0; slot < station.Cs.m_slots.Length; slot++)
                    FoodOff(station.Cs, slot);
        }

        internal static void Restore(Station station)
        {
            foreach (SmokeSpawner sp in station.Muted)
                if (sp != null) sp.enabled = true;
            station.Muted.Clear();
        }

        /// <summary>Mutes the cooked-food smoke for a slot whose food visual the game has just redone.</summary>
        internal static void AfterSlotVisual(CookingStation cs, int slot)
        {
            Station station = Stations.Get(cs);
            if (station != null && !Settings.Of(station.Kind).FoodSmoke.Value)
                FoodOff(cs, slot);
        }

        private static void FoodOff(CookingStation cs, int slot)
        {
            // EffectsOf supplies the per-slot cooking effects; an index outside either array, or a
            // null entry, is skipped.
            ParticleSystem[] effects = GameHooks.EffectsOf(cs);
            if (effects != null && slot >= 0 && slot < effects.Length && effects[slot] != null)
            { ParticleSystem.EmissionModule emission = effects[slot].emission; emission.enabled = false; }
            if (cs.m_burntPS != null && slot >= 0 && slot < cs.m_burntPS.Length && cs.m_burntPS[slot] != null)
            { ParticleSystem.EmissionModule burnt = cs.m_burntPS[slot].emission; burnt.enabled = false; }
        }
    }
}
